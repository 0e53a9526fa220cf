// Stand-in for the SDK's OpcLabs.BaseLib.Console (console helpers).
using System.Text;

namespace OpcLabs.BaseLib.Console
{
    public static class ConsoleUtilities
    {
        /// <summary>Sets the console output encoding, ignoring failures (no console, redirected output, platform).</summary>
        public static void SafeSetOutputEncoding(Encoding encoding)
        {
            if (encoding is null) throw new ArgumentNullException(nameof(encoding));
            try
            {
                System.Console.OutputEncoding = encoding;
            }
            catch (Exception exception) when (exception is IOException or PlatformNotSupportedException
                                                  or System.Security.SecurityException or InvalidOperationException)
            {
            }
        }
    }
}
