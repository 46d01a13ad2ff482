/*
 * Keeps one running instance per Windows user, and per isolation suffix, by means of a named
 * mutex. A later launch does not take over: it forwards its first valid channel link over a named
 * pipe and reports that it should exit. The first instance runs a background loop that accepts one
 * pipe connection at a time, reads a single line, checks it against the same channel pattern, and
 * raises Received with the channel or null. Received is raised on that background thread, not on
 * the UI thread.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Cyvitec.Wpf
{
    internal sealed class ChannelActivation
    {
        Mutex mutex;
        readonly string pipeName;
        internal event Action<string> Received;
        internal ChannelActivation(string isolation = "")
        {
            // The user's SID makes the pipe and mutex names per user; a different isolation suffix
            // gives a separate instance.
            pipeName = "CyvitecWpfChannel_" + WindowsIdentity.GetCurrent().User.Value.Replace('-', '_') + isolation;
        }
        internal static string Target(string value)
        {
            return value != null && Regex.IsMatch(value, @"\Acyvitec-wpf://ch/[a-zA-Z0-9][a-zA-Z0-9_-]{0,95}\z")
                ? value.Substring("cyvitec-wpf://ch/".Length) : null;
        }
        internal static string Argument(string[] args)
        {
            foreach (var value in args) {
                var target = Target(value);
                if (target != null) return target;
            }
            return null;
        }
        internal bool Start(string[] args)
        {
            bool first;
            // Local\ limits the mutex to this session; it is kept in a field so the ownership it
            // holds lasts as long as this object.
            mutex = new Mutex(true, @"Local\" + pipeName, out first);
            if (!first) {
                try {
                    using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                    {
                        client.Connect(5000);
                        // An empty line is sent when no argument holds a link, and the listener
                        // turns it into Received(null).
                        using (var writer = new StreamWriter(client)) writer.WriteLine(Argument(args) ?? "");
                    }
                }
                catch (Exception ex) { MessageBox.Show("Tidak dapat meneruskan tautan ke aplikasi aktif: " + ex.Message, "Cyvitec WPF"); }
                // False whether or not forwarding succeeded, so the caller can stop this second
                // instance.
                return false;
            }
            Task.Run(Listen);
            return true;
        }
        void Listen()
        {
            while (true)
            {
                try {
                    var security = new PipeSecurity();
                    // Inherited rules are dropped and only the current user is granted access, so
                    // other accounts cannot connect.
                    security.SetAccessRuleProtection(true, false);
                    security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
                    using (var server = NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.None, 256, 256, security))
                    {
                        server.WaitForConnection();
                        using (var reader = new StreamReader(server)) {
                            var target = "";
                            // Reads a character at a time up to a newline or end of stream and
                            // drops CR; stopping past 96 characters makes an overlong line fail
                            // the length check below.
                            while (target.Length <= 96) {
                                int value = reader.Read();
                                if (value < 0 || value == 10) break;
                                if (value != 13) target += (char)value;
                            }
                            if (target.Length <= 96 && (target.Length == 0 || Regex.IsMatch(target, @"^[a-zA-Z0-9][a-zA-Z0-9_-]{0,95}$")))
                                Received?.Invoke(target.Length == 0 ? null : target);
                        }
                    }
                }
                catch (IOException) { }
            }
        }
    }
}
