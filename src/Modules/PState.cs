/*
 * Status values: loading, ok, not configured, not installed, or error.
 */
namespace Notchy.Modules;

public enum PState { Loading, Ok, NotConfigured, NotInstalled, Error }
