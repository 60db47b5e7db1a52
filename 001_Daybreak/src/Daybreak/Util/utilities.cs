/*
 * Small standalone helpers: extension methods for URIs, dictionaries, registry values, streams,
 * strings, certificates, lists and time differences; a retry loop and a process runner in Mixins;
 * and a clock that reads current UTC ticks. They hold no shared state. ExecuteProcessMixin builds
 * on ExecuteProcessMixinRet and turns its failures into ExecuteProcessException, and ToUnixTime
 * builds on MinusInSeconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Windows;
using Daybreak.Core;
using Microsoft.Win32;

namespace Daybreak.Util {
    public static class Extensions {

        /// <summary>
        /// Parses the existing query, appends the pair and writes it back through UriBuilder. Add
        /// keeps any earlier value under the same name instead of replacing it, and serialising the
        /// parsed collection URL-encodes the values.
        /// </summary>
        public static Uri AddQueryParameter(this Uri uri, string parameter, string value) {
            var builder = new UriBuilder(uri);
            var query = HttpUtility.ParseQueryString(uri.Query);
            query.Add(parameter, value);
            builder.Query = query.ToString();
            return builder.Uri;
        }

        /// <summary>
        /// A key holding null yields false, and type matches subclasses and implemented interfaces
        /// as well as the exact type.
        /// </summary>
        public static bool ContainsKeyOfType(this Dictionary<String, Object> dictionary, String key, Type type) {
            return dictionary.ContainsKey(key) && dictionary[key] != null && type.IsInstanceOfType(dictionary[key]);
        }

        /// <summary>
        /// Missing values give null, but a present value of any kind other than String throws, and
        /// that includes ExpandString.
        /// </summary>
        public static string GetStringValue(this RegistryKey key, string name) {
            if (key.GetValue(name) == null) {
                return null;
            }

            if (key.GetValueKind(name) != RegistryValueKind.String) {
                throw new Exception("Value " + name + " is not a string!");
            }

            return Convert.ToString(key.GetValue(name));
        }

        // Exception behavior: if the name doesn't exist, return null, otherwise ensure the expected type
        public static uint? GetDwordValue(this RegistryKey key, string name) {
            if (key.GetValue(name) == null) {
                return null;
            }

            if (key.GetValueKind(name) != RegistryValueKind.DWord) {
                throw new Exception("Value " + name + " is not a DWORD!");
            }

            // The registry returns a DWORD as a signed int, so stored values of 0x80000000 and
            // above are negative here and Convert.ToUInt32 throws OverflowException.
            return Convert.ToUInt32(key.GetValue(name));
        }

        /// <summary>
        /// Copies at most bytes bytes in 32 KB reads, each sized to what remains, so nothing past
        /// the limit is taken from source. For example, 40000 reads 32768 and then up to 7232. It
        /// stops quietly if source ends first, and zero or a negative count copies nothing.
        /// </summary>
        public static void CopyNumberOfBytesTo(this Stream source, Stream destination, int bytes) {
            byte[] buffer = new byte[32768];
            int read;
            while (bytes > 0 &&
                   (read = source.Read(buffer, 0, Math.Min(buffer.Length, bytes))) > 0) {
                destination.Write(buffer, 0, read);
                bytes -= read;
            }
        }

        /// <summary>
        /// Strips only one occurrence: "a.txt.txt" without ".txt" gives "a.txt". EndsWith here uses
        /// the current culture's comparison.
        /// </summary>
        public static string RemoveSuffix(this string strand, string suffix) {
            if (!strand.EndsWith(suffix)) {
                return strand;
            }

            return strand.Substring(0, strand.Length - suffix.Length);
        }

        /// <summary>
        /// Mirror of RemoveSuffix. The prefix is removed once, and an unmatched prefix leaves the
        /// string as is.
        /// </summary>
        public static string RemovePrefix(this string strand, string prefix) {
            if (!strand.StartsWith(prefix)) {
                return strand;
            }

            return strand.Substring(prefix.Length, strand.Length - prefix.Length);
        }

        /// <summary>
        /// Repeated calls have no further effect, because the suffix is only appended when absent.
        /// </summary>
        public static string EnsureSuffix(this string strand, string suffix) {
            if (strand.EndsWith(suffix)) {
                return strand;
            }

            return strand + suffix;
        }

        /// <summary>
        /// Prints one tab-indented, labelled line per field. The dates are X509Certificate2's
        /// local-time values, formatted with the current culture.
        /// </summary>
        public static string PrettyPrint(this X509Certificate2 cert) {
            var builder = "";
            builder += "\t[Subject] " + cert.SubjectName.Name + Environment.NewLine;
            builder += "\t[Issuer] " + cert.IssuerName.Name + Environment.NewLine;
            builder += "\t[Serial Number] " + cert.SerialNumber + Environment.NewLine;
            builder += "\t[Not Before] " + cert.NotBefore + Environment.NewLine;
            builder += "\t[Not After] " + cert.NotAfter + Environment.NewLine;
            builder += "\t[Thumbprint] " + cert.Thumbprint + Environment.NewLine;
            return builder;
        }

        /// <summary>
        /// Elements are numbered from 0 in ChainElements order, and each is followed by its
        /// certificate block. An empty chain gives "".
        /// </summary>
        public static string PrettyPrint(this X509Chain chain) {
            var builder = "";
            int i = 0;
            foreach (var element in chain.ChainElements) {
                builder += "Chain element " + (i) + ":" + Environment.NewLine;
                builder += (element.Certificate.PrettyPrint());
                i++;
            }

            return builder;
        }

        /// <summary>
        /// Groups items by index / chunkSize: five items with chunkSize 2 give [[a,b],[c,d],[e]],
        /// so only the last chunk can be short. An empty source gives an empty list, and chunkSize
        /// 0 on a non-empty source throws DivideByZeroException.
        /// </summary>
        public static List<List<T>> ChunkBy<T>(this List<T> source, int chunkSize) {
            return source
                .Select((x, i) => new { Index = i, Value = x })
                .GroupBy(x => x.Index / chunkSize)
                .Select(x => x.Select(v => v.Value).ToList())
                .ToList();
        }

        /// <summary>
        /// Returns seconds since 1970-01-01 UTC as current-culture text, which may include a
        /// fraction. For example, 1970-01-01 00:01:30 UTC gives "90".
        /// </summary>
        public static string ToUnixTime(this DateTime dt) {
            var zeroTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return dt.MinusInSeconds(zeroTime);
        }

        /// <summary>
        /// Both sides pass through ToUniversalTime, so Unspecified kinds are treated as local time
        /// before subtracting.
        /// </summary>
        public static string MinusInSeconds(this DateTime minuend, DateTime subtrahend) {
            return (minuend.ToUniversalTime() - subtrahend.ToUniversalTime()).TotalSeconds.ToString();
        }

        public static Double MinusInMilliseconds(this DateTime minuend, DateTime subtrahend) {
            return (minuend.ToUniversalTime() - subtrahend.ToUniversalTime()).TotalMilliseconds;
        }

        /// <summary>
        /// Builds new dictionaries and never writes to the input. Each string gets every
        /// substitution in turn as a regex bounded by \b, so "user bob left" with {"bob":"X"}
        /// becomes "user X left" while "bobby" is untouched. Keys are unescaped patterns, and later
        /// substitutions see the output of earlier ones.
        /// </summary>
        public static Dictionary<string, object> RecursivelySanitise(Dictionary<string, object> dictionary, Dictionary<string, string> substitutions) {
            Dictionary<string, object> newDictionary = new Dictionary<string, object>();
            foreach (var pair in dictionary) {
                if (pair.Value is string) {
                    string overall = (string)pair.Value;
                    foreach (var replacement in substitutions) {
                        overall = Regex.Replace(overall, @"\b" + replacement.Key + @"\b", replacement.Value);
                    }

                    newDictionary[pair.Key] = overall;
                } else if (pair.Value is Dictionary<string, object>) {
                    newDictionary[pair.Key] = RecursivelySanitise((Dictionary<string, object>)pair.Value, substitutions);
                } else {
                    // Any other value, such as a list, is shared with the input rather than
                    // rebuilt.
                    newDictionary[pair.Key] = pair.Value;
                }
            }

            return newDictionary;
        }
    }

    public class Mixins {

        /// <summary>
        /// Retries only TExpectedExcept or its subclasses, sleeping 1 s, then 2 s and so on, for up
        /// to tries + 1 attempts. With tries = 2, the third failure is rethrown, and tries = 0
        /// means a single attempt. throw; keeps the original stack trace.
        /// </summary>
        public static void Retryable<TExpectedExcept>(int tries, Action block) where TExpectedExcept : Exception {
            for (int i = 0; true; ++i) {
                try {
                    block();
                } catch (Exception ex) {
                    if (!(ex is TExpectedExcept)) {
                        throw;
                    }

                    if (i >= tries) {
                        throw;
                    }

                    Thread.Sleep(1000 * (i + 1));
                    continue;
                }

                break;
            }
        }

        /// <summary>
        /// ExitCode is set only by the exit-code constructor and stays null otherwise.
        /// </summary>
        public class ExecuteProcessException : Exception {
            public int? ExitCode { get; private set; }

            public ExecuteProcessException(string message) : base(message) {
            }

            public ExecuteProcessException(string message, Exception ex) : base(message, ex) {
            }

            public ExecuteProcessException(string message, int? exitCode) : base(message) {
                this.ExitCode = exitCode;
            }
        }

        /// <summary>
        /// Success means exit code 0 or one listed in additionalExitCodes, and the result is logged
        /// either way. A null code, meaning the process never started, counts as failure, and
        /// launch exceptions are wrapped.
        /// </summary>
        public static int? ExecuteProcessMixin(string path, string arguments, List<int> additionalExitCodes = null) {
            int? exitCode;

            try {
                exitCode = ExecuteProcessMixinRet(path, arguments);
            } catch (Exception e) {
                throw new ExecuteProcessException("Error launching process", e);
            }

            // The null check must come before the cast, because casting a null int? to int throws.
            var success = (exitCode == 0) || (exitCode != null && additionalExitCodes != null && additionalExitCodes.Contains((Int32)exitCode));
            Lumberjack.Log(success ? Lumberjack.Severity.Info : Lumberjack.Severity.Warning, $"Process {path} exited with code {exitCode} ({(success ? "success" : "failure")}).");

            if (!success) {
                throw new ExecuteProcessException($"Process returned an error: {exitCode}", exitCode);
            }

            return exitCode;
        }

        /// <summary>
        /// Runs path directly without the shell or a window and waits with no timeout. It returns
        /// null if Process.Start gives no process.
        /// </summary>
        public static int? ExecuteProcessMixinRet(string path, string arguments) {

            using (var process = Process.Start(new ProcessStartInfo {
                FileName = path,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true
            })) {
                if (process == null) {
                    Lumberjack.Log(Lumberjack.Severity.Error, $"Failed to start {path}.");
                    return null;
                }

                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }

    public class Timekeeper : ITimekeeper {
        /// <summary>
        /// Ticks count 100-nanosecond intervals since 0001-01-01 UTC.
        /// </summary>
        public long CurrentTick => DateTime.UtcNow.Ticks;
    }
}
