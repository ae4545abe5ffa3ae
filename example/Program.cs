// The start: a short console host that plays the background host's part for the smart-camera
// module. It creates Entry with its connection and feeds it the events of the host, the app and
// the devices from the commands it reads, one a line (see README).
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Ixvevo.Bridge.Client;
using Ixvevo.Bridge.Client.SDKs.SmartCameraSdk;
using Microsoft.Win32;
using MIRIVO.Bg.CommonLib;
using MIRIVO.Bg.CommonLib.BackgroundSysPipe;
using MIRIVO.Bg.CommonLib.CommonWinRT;
using MIRIVO.Bg.SmartCamera;
using Newtonsoft.Json;
using SystemService;
using Windows.ApplicationModel.AppService;
using Windows.Devices.Sensors;
using Windows.Graphics.Display;

namespace Example
{
    public static class Program
    {
        private const string _setCameraFeatureRequest = "CameraFeature.SetCameraFeatureRequest";

        /// <summary>
        /// Called with the id of the process that the "foreground" command starts, after any
        /// earlier one has been killed.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern void PutInFront(uint processId);

        public static void Main(string[] args)
        {
            // Exactly one argument, the SSID, is needed. Any other count prints usage and exits
            // before anything is set up.
            if (args.Length != 1)
            {
                Console.WriteLine("usage: mono Example.exe <SSID>");
                return;
            }
            // This is the value that GetDeviceFeatureHelper.Ssid reads. It is written before Entry
            // is created.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemSKU", args[0]);
            // Two RSA pairs are made. The module encrypts to the app with appPublicKey and
            // decrypts the app's requests with modulePrivateKey. The console's app end uses the
            // other two keys.
            NewKeyPair(out var appPublicKey, out var appPrivateKey);
            NewKeyPair(out var modulePublicKey, out var modulePrivateKey);
            // ends[0] plays the app: it prints what arrives and sends the "request" command.
            // ends[1] is wrapped for the module together with its keys.
            var ends = AppServiceConnection.CreatePair();
            var app = ends[0];
            app.RequestReceived += (sender, request) =>
            {
                var message = CryptographyHelper.DecryptCommand(request.Request.Message, appPrivateKey);
                Console.WriteLine($"[app] received {message.Key}: {message.Value}");
            };
            // The server listens under the name that SysPipeClientBackgroundApp connects to. The
            // "snooze" and "turnoff" commands reach the module through it.
            var systemService = new SysPipeServer(SysPipeClientBackgroundApp.PipeName);
            systemService.Start();
            IBackgroundAppService entry = new Entry(new EncryptServiceConnection(ends[1], appPublicKey, modulePrivateKey));

            // Holds the process from the last "foreground" command. It is killed before the next
            // one starts and again on exit, so at most one runs at a time.
            Process front = null;
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // The line splits once at the first space, so the argument keeps any inner spaces.
                // For example, "foreground Teams.exe" gives command "foreground" and argument
                // "Teams.exe".
                var words = line.Trim().Split(new[] { ' ' }, 2);
                var argument = words.Length > 1 ? words[1].Trim() : string.Empty;
                // A failing command, such as a gesture that is not hex, is printed, and the loop
                // reads the next line.
                try
                {
                    switch (words[0])
                    {
                        case "logon":
                            entry.UserLogon();
                            break;
                        case "logout":
                            entry.UserLogout();
                            break;
                        case "lock":
                            entry.UserLock();
                            break;
                        case "unlock":
                            entry.UserUnlock();
                            break;
                        case "terminate":
                            entry.Terminated();
                            break;
                        case "display":
                            // Any argument other than "on" turns the display off.
                            DisplayPower.SetStatus(argument == "on" ? DisplayStatus.On : DisplayStatus.Off);
                            break;
                        case "request":
                            // The send is not awaited; its result is dropped.
                            _ = app.SendMessageAsync(CryptographyHelper.EncryptCommand(_setCameraFeatureRequest, argument, modulePublicKey));
                            break;
                        case "shutter":
                            // Only "open" opens the shutter; any other argument closes it.
                            SmartCameraHelper.SetShutterDoor(argument == "open");
                            break;
                        case "posture":
                            PostureSensor.Report(argument);
                            break;
                        case "gesture":
                            // The argument is read as hex, so "1F" gives 31.
                            SmartCameraHelper.FireGesture(Convert.ToUInt64(argument, 16));
                            break;
                        case "foreground":
                            front?.Kill();
                            front = StartApp(argument);
                            PutInFront((uint)front.Id);
                            break;
                        case "hsa-broken":
                            HsaBridge.Break();
                            break;
                        case "snooze":
                        case "turnoff":
                            // Both commands send ShoulderSurfingNotificationAction with a bool
                            // content: true for "snooze" and false for "turnoff".
                            systemService.Send(JsonConvert.SerializeObject(new CommandEventArgs { Command = Command.ShoulderSurfingNotificationAction, ContentType = typeof(bool), Content = words[0] == "snooze" }));
                            break;
                        // A blank line splits to an empty command and is ignored.
                        case "":
                            break;
                        default:
                            Console.WriteLine("unknown command: " + words[0]);
                            break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"{words[0]} failed: {e.Message}");
                }
            }
            app.Dispose();
            front?.Kill();
        }

        private static void NewKeyPair(out string publicKey, out string privateKey)
        {
            // The public XML holds only the modulus and exponent, while the private XML holds
            // every parameter. The provider is disposed once both strings are taken.
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                publicKey = rsa.ToXmlString(false);
                privateKey = rsa.ToXmlString(true);
            }
        }

        /// <summary>
        /// Starts a program of that file name that waits until it is stopped, as an app would.
        /// </summary>
        private static Process StartApp(string exeName)
        {
            // Copying /bin/sleep under the wanted file name makes the running process's main
            // module carry that name, which is what WindowHelper.GetWindowExeName reads. An
            // existing copy is reused.
            var folder = Path.Combine(Path.GetTempPath(), "mirivo-example-apps");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, exeName);
            if (!File.Exists(path))
            {
                File.Copy("/bin/sleep", path);
            }
            // "infinity" keeps the copy running until it is killed.
            return Process.Start(path, "infinity");
        }
    }
}
