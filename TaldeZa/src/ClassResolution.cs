/*
 * Names three outcomes for resolving a class: Loaded, Deferred, NotFound.
 */
namespace TaldeZa;

public enum ClassResolution { Loaded, Deferred, NotFound }
