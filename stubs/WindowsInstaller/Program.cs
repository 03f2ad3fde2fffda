// Stand-in for Windows Installer (msiexec and its custom action server), for one custom action.
// It keeps the session's property table and records, answers the MSI calls that DTF makes through
// its remoting delegate, prints each log line, and exits with the action's result (0 success,
// 1603 failure).
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;

namespace WindowsInstaller
{
    static class Program
    {
        private const int SessionHandle = 1;
        private static readonly int FieldSize = 2 * IntPtr.Size;

        private static readonly Dictionary<string, string> Properties = new Dictionary<string, string>();
        private static readonly Dictionary<int, string[]> Records = new Dictionary<int, string[]>();
        private static int _nextHandle = SessionHandle + 1;
        private static readonly IntPtr Response = Marshal.AllocHGlobal(4 * FieldSize);

        /// <summary>
        /// Usage: WindowsInstaller.exe CustomActionName [PROPERTY=value ...]
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: WindowsInstaller.exe CustomActionName [PROPERTY=value ...]");
                return 1639;
            }
            for (int i = 1; i < args.Length; i++)
            {
                int split = args[i].IndexOf('=');
                if (split <= 0)
                {
                    Console.Error.WriteLine("Invalid property: " + args[i]);
                    return 1639;
                }
                Properties[args[i].Substring(0, split)] = args[i].Substring(split + 1);
            }

            // DTF casts the pointer back to its own internal MsiRemoteInvoke, so the delegate is
            // built over DTF's types: (RemoteMsiFunctionId id, IntPtr request, out IntPtr response).
            Assembly dtf = Assembly.Load("Microsoft.Deployment.WindowsInstaller");
            var id = Expression.Parameter(dtf.GetType("Microsoft.Deployment.WindowsInstaller.RemoteMsiFunctionId", true));
            var request = Expression.Parameter(typeof(IntPtr));
            var response = Expression.Parameter(typeof(IntPtr).MakeByRefType());
            var call = Expression.Call(typeof(Program).GetMethod("RemoteInvoke", BindingFlags.NonPublic | BindingFlags.Static),
                Expression.Call(id, "ToString", null), request);
            Delegate remoteInvoke = Expression.Lambda(dtf.GetType("Microsoft.Deployment.WindowsInstaller.MsiRemoteInvoke", true),
                Expression.Assign(response, call), id, request, response).Compile();

            MethodInfo invokeCustomAction = dtf.GetType("Microsoft.Deployment.WindowsInstaller.CustomActionProxy", true)
                .GetMethod("InvokeCustomAction", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(int), typeof(string), typeof(IntPtr) }, null);
            int result = (int)invokeCustomAction.Invoke(null, new object[] {
                SessionHandle,
                "ManagedCustomActions!ManagedCustomActions.CustomActions." + args[0],
                Marshal.GetFunctionPointerForDelegate(remoteInvoke) });
            GC.KeepAlive(remoteInvoke);

            Console.WriteLine(string.Format("Action ended: {0}. Return value {1}.", args[0], result));
            return result;
        }

        /// <summary>
        /// Answers one MSI call. Request and response hold 4 fields of a VARTYPE and a value each;
        /// field 0 of the response is the return code or the new handle.
        /// </summary>
        private static IntPtr RemoteInvoke(string function, IntPtr request)
        {
            FreeString(Response, 1);
            for (int field = 0; field < 4; field++)
                WriteField(Response, field, VarEnum.VT_NULL, IntPtr.Zero);

            int result = 0;
            string value;
            switch (function)
            {
                case "MsiGetMode":
                    // An immediate custom action: neither scheduled, commit nor rollback.
                    break;
                case "MsiGetProperty":
                    Properties.TryGetValue(ReadString(request, 1), out value);
                    WriteField(Response, 1, VarEnum.VT_LPWSTR, Marshal.StringToHGlobalUni(value ?? ""));
                    break;
                case "MsiSetProperty":
                    Properties[ReadString(request, 1)] = ReadString(request, 2) ?? "";
                    break;
                case "MsiCreateRecord":
                    result = _nextHandle++;
                    Records[result] = new string[ReadInt(request, 0) + 1];
                    break;
                case "MsiRecordSetString":
                    Records[ReadInt(request, 0)][ReadInt(request, 1)] = ReadString(request, 2);
                    break;
                case "MsiRecordGetFieldCount":
                    result = Records[ReadInt(request, 0)].Length - 1;
                    break;
                case "MsiProcessMessage":
                    // Field 0 of the record is the log text.
                    Console.WriteLine(Records[ReadInt(request, 2)][0]);
                    break;
                case "MsiCloseHandle":
                    Records.Remove(ReadInt(request, 0));
                    break;
                default:
                    throw new NotSupportedException(function + " is not supported by the Windows Installer stand-in");
            }
            WriteField(Response, 0, VarEnum.VT_I4, new IntPtr(result));
            return Response;
        }

        private static int ReadInt(IntPtr buffer, int field)
        {
            return Marshal.ReadInt32(buffer, field * FieldSize + IntPtr.Size);
        }

        private static string ReadString(IntPtr buffer, int field)
        {
            if (Marshal.ReadInt32(buffer, field * FieldSize) != (int)VarEnum.VT_LPWSTR)
                return null;
            return Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer, field * FieldSize + IntPtr.Size));
        }

        private static void WriteField(IntPtr buffer, int field, VarEnum type, IntPtr value)
        {
            Marshal.WriteInt32(buffer, field * FieldSize, (int)type);
            Marshal.WriteIntPtr(buffer, field * FieldSize + IntPtr.Size, value);
        }

        private static void FreeString(IntPtr buffer, int field)
        {
            if (Marshal.ReadInt32(buffer, field * FieldSize) == (int)VarEnum.VT_LPWSTR)
                Marshal.FreeHGlobal(Marshal.ReadIntPtr(buffer, field * FieldSize + IntPtr.Size));
        }
    }
}
