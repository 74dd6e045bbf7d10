/* A small stand-in of the native `uinsight` library, which no registry here serves: only the two entry points
   UInsight.Interop.NativeLibrary imports, answering static strings that are read and never freed. */

const char *uinsight_version(void)
{
    return "uinsight stand-in 0.1 (no PyInsight C++ upstream)";
}

const char *uinsight_error_message(int status)
{
    switch (status)
    {
    case -2: return "Invalid input value or argument.";
    case -3: return "The parser failed.";
    case -4: return "The analysis failed.";
    case -5: return "Not enough data for the operation.";
    case -6: return "A parameter is outside its valid range.";
    case -7: return "The input data is degenerate for the operation.";
    case -8: return "A computation failed.";
    default: return "Unknown native error.";
    }
}
