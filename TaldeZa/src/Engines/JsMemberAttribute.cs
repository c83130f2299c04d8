/*
 * Gives a public instance method or property the name scripts see.
 */
namespace TaldeZa.Engines;

[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
public sealed class JsMemberAttribute : Attribute {
    public string Name { get; }

    public JsMemberAttribute(string name) => Name = name;
}
