/*
 * Drives the module from outside, as its host would. Load resets the static event hooks, the data
 * folder and the SSID in the registry, then builds an Entry over an encrypted app-service pair;
 * the tests hold the other end of that pair as App. Requests go out encrypted with the module's
 * public key. Each request that App receives is decrypted with the app's private key into
 * AppReceived. Mark, CallsSince and Count read the StandIn.Calls log by position, so a test takes
 * a mark before acting and looks only at later calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;
using MIRIVO.Bg.CommonLib;
using MIRIVO.Bg.CommonLib.BackgroundSysPipe;
using MIRIVO.Bg.CommonLib.DisplayStateHelper;
using MIRIVO.Bg.SmartCamera;
using MIRIVO.Cross.CommonLib.AppData;
using MIRIVO.Cross.SmartCamera;
using Newtonsoft.Json;
using StandIns;
using SystemService;
using Windows.ApplicationModel.AppService;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Plays the background host's part, as the example does, and reads what reached the stand-ins.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// SystemSKU values that Load writes to the registry. The tests expect TigerLake,
        /// AlderLake, Mtl and Alc2370 to give TigerLakeCameraModel, AlderLakeCameraModel,
        /// IpuOnlyCameraModel and SmartCamera23C2Model, and "0000" to give no model.
        /// </summary>
        public const string TigerLake = "380B";
        public const string AlderLake = "3A20";
        public const string Alc2370 = "3C2B";
        public const string Mtl = "3D41";
        /// <summary>
        /// The process id in the folder name keeps separate test runs from sharing files. The tests
        /// expect the module's files, such as MIRIVO/SmartCamera.json, under this folder.
        /// </summary>
        public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "mirivo-tests-" + Process.GetCurrentProcess().Id);
        /// <summary>
        /// Listens on the pipe name that the module's client connects to. It is started once, in
        /// the static constructor, and is shared by all tests.
        /// </summary>
        public static readonly SysPipeServer SystemService = new SysPipeServer(SysPipeClientBackgroundApp.PipeName);
        /// <summary>
        /// Holds decrypted (command, content) pairs. The RequestReceived handler adds to it on
        /// another thread, so every access takes a lock on the list.
        /// </summary>
        public static readonly List<KeyValuePair<string, string>> AppReceived = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// The app's pair decrypts what the module sends; the module's pair lets Request encrypt
        /// what the module reads. EncryptServiceConnection gets the app's public and the module's
        /// private key.
        /// </summary>
        private static readonly string _appPublicKey;
        private static readonly string _appPrivateKey;
        private static readonly string _modulePublicKey;
        private static readonly string _modulePrivateKey;
        /// <summary>
        /// Processes started by PutAppInFront, each asked to sleep 600 s, are killed when the test
        /// process exits.
        /// </summary>
        private static readonly List<Process> _apps = new List<Process>();

        static Host()
        {
            // This is set before anything touches the data folder, so settings and events land
            // under DataFolder and not the user's own folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
            NewKeyPair(out _appPublicKey, out _appPrivateKey);
            NewKeyPair(out _modulePublicKey, out _modulePrivateKey);
            SystemService.Start();
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => _apps.ForEach(app => app.Kill());
        }

        public static AppServiceConnection App { get; private set; }

        public static string EventsPath => Path.Combine(DataFolder, "MIRIVO", "TaltetraEvents.jsonl");

        /// <summary>
        /// Loads a new Entry on a machine of that SSID, from the given settings; the Entries loaded
        /// before no longer hear the display and the sys pipe.
        /// </summary>
        public static Entry Load(string ssid, SmartCameraStorageData storage = null)
        {
            // Nulls these private static delegate fields by reflection, dropping every handler of
            // earlier Entries. A renamed field makes GetField return null and this line throw.
            foreach (var field in new[] { (typeof(SysPipeClientBackgroundApp), "_onConnected"), (typeof(SysPipeClientBackgroundApp), "OnCommandReceived"), (typeof(DisplayStateHelper), "DisplayStateChangedEvent") })
            {
                field.Item1.GetField(field.Item2, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
            // Deleting the folder means no settings, events or highlight files survive from an
            // earlier test.
            if (Directory.Exists(DataFolder))
            {
                Directory.Delete(DataFolder, true);
            }
            // The settings are stored before the Entry is built, so its constructor already sees
            // them.
            Store(storage ?? new SmartCameraStorageData());
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemSKU", ssid);
            // The two ends are connected: index 0 acts as the app, index 1 goes to the module.
            var ends = AppServiceConnection.CreatePair();
            App = ends[0];
            lock (AppReceived)
            {
                AppReceived.Clear();
            }
            App.RequestReceived += (sender, args) =>
            {
                lock (AppReceived)
                {
                    AppReceived.Add(CryptographyHelper.DecryptCommand(args.Request.Message, _appPrivateKey));
                }
            };
            // The module's end is wrapped so it can encrypt for the app and decrypt requests from
            // the tests.
            return new Entry(new EncryptServiceConnection(ends[1], _appPublicKey, _modulePrivateKey));
        }

        /// <summary>
        /// Stores the settings in the tests' own data folder.
        /// </summary>
        public static void Store(SmartCameraStorageData storage)
        {
            SmartCameraStorageDataHelper.SetStorageInfo(storage);
        }

        /// <summary>
        /// Logs on and waits until the resume has run.
        /// </summary>
        public static void LogOn(Entry entry)
        {
            // The suspend flag alone may clear before the logon's work ends, so Settle adds 500 ms
            // before the caller takes its next mark.
            entry.UserLogon();
            Eventually(() => !IsSuspended(entry));
            Settle();
        }

        public static bool IsSuspended(Entry entry)
        {
            return Field<bool>(entry, "_featureSuspend");
        }

        public static void Request(CameraFeatureSettings settings)
        {
            // Fire and forget: the send is not awaited, so callers wait on its effects with
            // Eventually.
            _ = App.SendMessageAsync(CryptographyHelper.EncryptCommand("CameraFeature.SetCameraFeatureRequest", JsonConvert.SerializeObject(settings), _modulePublicKey));
        }

        public static bool AppGot(string command, string content)
        {
            lock (AppReceived)
            {
                // Matches command and content exactly as strings; a bool arrives as "False", not
                // "false".
                return AppReceived.Contains(new KeyValuePair<string, string>(command, content));
            }
        }

        /// <summary>
        /// Sends a notification action of the system service once the module is connected.
        /// </summary>
        public static void SendShoulderSurfingAction(bool snooze)
        {
            // ContentType is serialized as the assembly-qualified type name, as the SetCulture
            // check in JobTests shows. Eventually resends until Send returns true, that is, until
            // the module's client has connected.
            var line = JsonConvert.SerializeObject(new CommandEventArgs { Command = Command.ShoulderSurfingNotificationAction, ContentType = typeof(bool), Content = snooze });
            Eventually(() => SystemService.Send(line));
        }

        public static int Mark()
        {
            return StandIn.Calls.Length;
        }

        public static string[] CallsSince(int mark)
        {
            return StandIn.Calls.Skip(mark).ToArray();
        }

        public static int Count(int mark, string call)
        {
            return CallsSince(mark).Count(c => c == call);
        }

        /// <summary>
        /// The condition is checked before the clock, so one already true returns at once.
        /// Otherwise it polls every 50 ms and fails the test after timeoutMs (10 s by default).
        /// Exceptions from the condition are not caught.
        /// </summary>
        public static void Eventually(Func<bool> condition, int timeoutMs = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "the condition was not met in time");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Lets the module's handlers that are already running finish.
        /// </summary>
        public static void Settle(int milliseconds = 500)
        {
            Thread.Sleep(milliseconds);
        }

        public static T Field<T>(object owner, string name)
        {
            // Finds only non-public instance fields declared on the runtime type itself, not
            // private fields of base classes. An unknown name throws.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// Starts an app of that file name and puts its window in front.
        /// </summary>
        public static void PutAppInFront(string exeName)
        {
            // /bin/sleep is copied under the wanted file name, once, so the started process's main
            // module carries that name. The wait makes sure the process reports that name before
            // it is put in front.
            var path = Path.Combine(Path.GetTempPath(), "mirivo-test-apps", exeName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (!File.Exists(path))
            {
                File.Copy("/bin/sleep", path);
            }
            var app = Process.Start(path, "600");
            _apps.Add(app);
            Eventually(() => Path.GetFileName(Process.GetProcessById(app.Id).MainModule.FileName) == exeName);
            PutInFront((uint)app.Id);
        }

        /// <summary>
        /// Entry's static lock: CurrentCount 0 means a call holds it, 1 means it is free.
        /// </summary>
        public static SemaphoreSlim EntryLock => (SemaphoreSlim)typeof(Entry).GetField("_locker", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        public static string IpuLastCall()
        {
            // The library keeps its last call as an ANSI C string, read here on each call.
            return Marshal.PtrToStringAnsi(IpuLastCallPointer());
        }

        public static string User32LastCall()
        {
            return Marshal.PtrToStringAnsi(User32LastCallPointer());
        }

        [DllImport("user32.dll")]
        private static extern void PutInFront(uint processId);

        [DllImport("user32.dll", EntryPoint = "LastCall")]
        private static extern IntPtr User32LastCallPointer();

        [DllImport("MIRIVO.Bg.IpuLib.dll", EntryPoint = "LastCall")]
        private static extern IntPtr IpuLastCallPointer();

        private static void NewKeyPair(out string publicKey, out string privateKey)
        {
            // ToXmlString(false) exports only the public parameters; ToXmlString(true) adds the
            // private ones.
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                publicKey = rsa.ToXmlString(false);
                privateKey = rsa.ToXmlString(true);
            }
        }
    }
}
