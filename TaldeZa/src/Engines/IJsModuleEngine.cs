namespace TaldeZa.Engines;

// Engines with module support: the host registers a script source under a specifier and
// imports it to get its exports.
public interface IJsModuleEngine {
    void AddModule(string specifier, string source);
    JsObject ImportModule(string specifier, string loaderName);
}
