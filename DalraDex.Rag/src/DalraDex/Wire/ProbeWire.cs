/*
 * Holds the "--probe" flag string and the fixed set of lowercase snake-case codes that name why a
 * model probe failed.
 */
namespace DalraDex.Wire;

public static class ProbeWire
{
    public const string Flag = "--probe";

    // Machine error class for model-probe failure categories.
    // Sparse, snake-case.
    public static class ErrorClass
    {
        public const string Unauthorized = "unauthorized";
        public const string HttpError = "http_error";
        public const string Timeout = "timeout";
        public const string Refused = "refused";
        public const string Dns = "dns";
        public const string Unreachable = "unreachable";
        public const string Network = "network";
        public const string Invalid = "invalid";
        /// <summary>
        /// A generic code, separate from the specific categories above.
        /// </summary>
        public const string Error = "error";
    }
}
