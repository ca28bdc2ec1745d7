/*
 * Independent extension helpers: blocking on tasks, reflection shortcuts, readable type and
 * exception names, placeholder templating from a dictionary or from an object's members,
 * private-range checks, version display, hex dumps, reading a PE linker timestamp, and stopping an
 * application wrapper either blocking or async. Both stop helpers subscribe to StateChanged before
 * calling Stop and fall back to Kill when the stop doesn't complete.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;


namespace ModuleShared;

public static class Extensions
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static T UnwrapTask<T>(this Task<T> task) => task.ConfigureAwait(false).GetAwaiter().GetResult();
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void UnwrapTask(this Task task) => task.ConfigureAwait(false).GetAwaiter().GetResult();

    public static void AddEnvironmentVariable(this ProcessStartInfo info, string key, string value) => info.EnvironmentVariables[key] = value;

    /// <summary>
    /// A null method yields null, which casts only when T is a reference or nullable type.
    /// </summary>
    public static T Invoke<T>(this System.Reflection.MethodInfo method, object obj, params object[] parameters) =>  (T)method?.Invoke(obj, parameters);
    public static T GetValue<T>(this System.Reflection.FieldInfo info, object obj) => (T)info.GetValue(obj);

    /// <summary>
    /// Gets a string for the type representing its name while including parameters for Generic Types
    /// </summary>
    public static string GetFriendlyTypeName(this Type t, bool DynamicForComplex = false)
    {
        if (t.IsGenericType)
        {
            //This is a work around to keep the return types looking sane for Task.. we don't need to know about these beyond the base type.
            if (t.BaseType == typeof(Task<>) || t.BaseType == typeof(Task))
                return GetFriendlyTypeName(t.GenericTypeArguments.FirstOrDefault(), DynamicForComplex);

            // Drops the arity suffix of the CLR name, e.g. "List`1" becomes "List".
            var GenericName = t.Name[..^2]; //This name includes a "`<int>", lets remove it..
            // Arguments recurse, e.g. Dictionary<string, List<int>> gives "Dictionary<String,
            // List<Int32>>".
            var GenericArgs = string.Join(", ", t.GenericTypeArguments.Select(a => GetFriendlyTypeName(a, DynamicForComplex)).ToArray());
            return $"{GenericName}<{GenericArgs}>";
        }
        var IsBuiltInType = t.Assembly == typeof(ActionResult).Assembly; //Since we import the ModuleShared assembly, the result will also consider friendly
        // Types from outside this assembly and the core library become "JObject" only when
        // DynamicForComplex is set; otherwise the plain Name is used.
        return IsBuiltInType == false && IsComplexType(t) && DynamicForComplex == true ? "JObject" : t.Name;
    }
    /// <summary>
    /// Complex means defined outside the core library that holds int, or having any generic
    /// argument that is.
    /// </summary>
    public static bool IsComplexType(this Type t) => t.Assembly != typeof(int).Assembly || t.GetGenericArguments().Any(IsComplexType);


    /// <summary> Resolves in a human friendly exception name. </summary>
    public static string FriendlyName(this Exception ex)
    {
        // Removes 'Exception' at the end
        var exceptionName = ex.GetType().Name.RegexReplace("(.+?)Exception", "$1");
        return exceptionName.DeCamelCase();
    }
    /// <summary>
    /// Formats the string/format with the provided data by mapping the syntax {key} to the value stored in the Dictionary
    /// </summary>
    public static string FormatFrom(this string format, Dictionary<string, string> data) => Regex.Replace(format, @"\{([\w\$\.]+)\}", match => data.TryGetValue(match.Groups[1].Value, out var value) ? value : match.Value);
    /// <summary>
    /// Scans the incoming format for entries like {{FieldName}} and then replaces those entries with the corresponding value based on property/field name.
    /// </summary>
    /// <param name="source">The object to pull the data from</param>
    /// <param name="format">The string/format data</param>
    /// <param name="htmlEncode">If true, the resulting string will be htmlencoded.</param>
    public static string MergeMembersIntoFormat(this object source, string format, bool htmlEncode = false)
    {
        // Public fields are checked before public properties; a missing member or null value
        // becomes "", so "{{Name}}" with Name null yields an empty string.
        var merged = Regex.Replace(format, @"\{\{(\w+)\}\}", match =>
        {
            // retrieve matched pattern { {FieldName} } from inside matching string from format string
            string retVal = "";
            var fieldName = match.Groups[1].Value;
            var type = source.GetType();
            var fieldValue = type.GetField(fieldName)?.GetValue(source)?.ToString();
            if (fieldValue == null) fieldValue = type.GetProperty(fieldName)?.GetValue(source)?.ToString() ?? "";
            retVal = fieldValue;
            if (htmlEncode)
                retVal = WebUtility.HtmlEncode(retVal);
            return retVal;
        });
        return merged;
    }

    public static bool IsPrivateNetwork(this IPAddress address)
    {
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // For IPv6 only site-local (fec0::/10) and link-local (fe80::/10) addresses count.
            return address.IsIPv6SiteLocal || address.IsIPv6LinkLocal;
        }
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;

        var octets = address.GetAddressBytes();

        // Check for private IPv4 ranges
        return
            octets[0] == 10 ||                                        // 10.0.0.0 - 10.255.255.255
            (octets[0] == 172 && (octets[1] >= 16 && octets[1] <= 31)) ||  // 172.16.0.0 - 172.31.255.255
            (octets[0] == 192 && octets[1] == 168);                   // 192.168.0.0 - 192.168.255.255
    }
    /// <summary>
    /// Prints the <see cref="Version"/> up to the "significant" portion.
    /// </summary>
    public static string ToDisplayString(this Version version)
    {
        return version.Revision > 0 ? version.ToString() : version.Build > 0 ? version.ToString(3) : version.ToString(2);
    }


    public static void ConDump(this byte[] toDump) => Console.WriteLine(toDump.Dump());
    public static string Dump(this byte[] toDump)
    {
        if ((toDump?.Length ?? 0) == 0) return "";
        MemoryStream strm = new MemoryStream(toDump);
        var sb = new StringBuilder();
        var buffer = new byte[16];
        var read = 0;
        var counter = 0;
        // Each pass renders one row of up to 16 bytes; the loop stops once a read returns fewer
        // than 16.
        do
        {
            read = strm.Read(buffer, 0, 16);
            var hex = new StringBuilder();
            var ascii = new StringBuilder();
            var half = false;
            for (var i = 0; i < read; i++)
            {
                var by = buffer[i];
                // A space follows every second byte, so a full row is 32 hex digits plus 8 spaces,
                // the 40 columns the padding below fills shorter rows to.
                hex.Append(by.ToString("x2"));
                if (half)
                    hex.Append(' ');
                var chr = (char)by;
                // Bytes outside printable ASCII (space to '~') are shown as '.'.
                if (chr < ' ' || chr > '~')
                    chr = '.';
                ascii.Append(chr);
                half = !half;
            }
            // Row offset as 7 hex digits, e.g. the third row starts "0000020".
            sb.Append(counter.ToString("x7"));
            sb.Append(": ");
            if (hex.Length < 40)
                hex.Append(new string(' ', 40 - hex.Length));
            sb.Append(hex);
            sb.Append("  ");
            sb.Append(ascii);
            sb.AppendLine();
            counter += read;
        } while (read == 16);
        return sb.ToString();
    }

    public static string AsFileTimestamp(this DateTime date) => date.ToString("yyyyMMdd-HHmmss");
    public static DateTime RetrieveLinkerTimestamp(this System.Reflection.Assembly asm)
    {
        string filePath = asm.Location;
        byte[] b = new byte[2048];
        System.IO.FileStream s = null;

        try
        {
            s = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            // The first 2048 bytes are read, enough to cover the DOS header and the PE header it
            // points to.
            s.Read(b, 0, 2048);
        }
        finally
        {
            s?.Close();
        }

        // Offset 0x3c of the DOS header holds the PE signature's position; the TimeDateStamp sits
        // 8 bytes past it, after the 4-byte signature, 2-byte machine and 2-byte section count, as
        // seconds since 1970 UTC.
        int i = BitConverter.ToInt32(b, 0x3c);
        int secondsSince1970 = BitConverter.ToInt32(b, i + 8);
        var dt = DateTime.UnixEpoch;
        dt = dt.AddSeconds(secondsSince1970);
        // Shifts the UTC stamp to local wall-clock time using the offset in effect at that
        // instant.
        dt = dt.AddHours(TimeZoneInfo.Local.GetUtcOffset(dt).TotalHours);
        return dt;
    }



    public static void StopAndWait(this IApplicationWrapper app, int millisecondsTimeout = -1)
    {
        // Already stopped: nothing to do, which also ends the recursive call below.
        if (app.State == ApplicationState.Stopped) return;
        ManualResetEvent Wait = new ManualResetEvent(false);
        void onChange(object s, ApplicationStateChangeEventArgs e)
        {
            if (e.NextState == ApplicationState.Stopped)
            {
                app.StateChanged -= onChange;
                Wait.Set();
            }
        }
        try
        {
            // Subscribed before Stop so even an immediate transition to Stopped signals the event.
            app.StateChanged += onChange;
            try
            {
                app.Stop();
                // A timeout of -1 waits indefinitely; on timeout WaitOne returns false and the
                // state check below decides.
                Wait.WaitOne(millisecondsTimeout);
            }
            catch (Exception ex)
            {
                Utilities.DefaultLogger.Warning("Failed to cleanly stop application.");
                Utilities.DefaultLogger.WriteException(ex);
            }
            if (app.State != ApplicationState.Stopped)
            {
                // Reached when the stop timed out or Stop threw.
                app.Kill();
            }
            // Returns at once if the app is now stopped; otherwise repeats the stop, wait and kill
            // cycle.
            app.StopAndWait(millisecondsTimeout);
        }
        finally
        {
            Wait?.Dispose();
        }
    }

    public async static Task StopAndWaitAsync(this IApplicationWrapper app, int millisecondsTimeout = -1)
    {
        if (app.State == ApplicationState.Stopped) return;
        var tcs = new TaskCompletionSource<object>();
        void onChange(object s, ApplicationStateChangeEventArgs e)
        {
            if (e.NextState == ApplicationState.Stopped)
            {
                // TrySetResult tolerates repeated Stopped notifications without throwing.
                tcs.TrySetResult(null);
                app.StateChanged -= onChange;
            }
        }
        app.StateChanged += onChange;
        app.Stop();
        if (millisecondsTimeout > -1)
        {
            // If the delay wins, the handler is removed, the app is killed, and the Stopped state
            // is then awaited with no timeout.
            if (await Task.WhenAny(tcs.Task, Task.Delay(millisecondsTimeout)) != tcs.Task)
            {
                app.StateChanged -= onChange;
                app.Kill();
                await app.StopAndWaitAsync();
            }
        }
        else
        {
            await tcs.Task;
        }
    }
}
