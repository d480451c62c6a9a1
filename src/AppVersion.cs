/*
 * Holds the application's version string as a single compile-time constant.
 */
namespace LanraTec {
internal static class AppVersion { public const string Value = "1.0.3"; }
}
