/*
 * Coordinates installing and updating the RLS service for the packaged UWP app. There are two ways
 * in. Command-line switches run a local install or update straight away, or the app connects to an
 * IPv6 loopback listener and sends commands. Requests are relayed to RLS over a second loopback
 * client socket, and RLS replies and progress packets are passed back to the app. Shared fields
 * such as _rlsStatus, _errorCode, _isInstallFinish and the two socket references carry state
 * between the socket loops, the install tasks and the GetStatus replies. When the RLS setup fails,
 * a report is posted to a remote endpoint and, if the server allows it, collected logs are handed
 * to a signed ErrorReporter.exe.
 */
using GamingCenter.SDK;
using Loopback;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Xml;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using Windows.Networking;
using Windows.Networking.Sockets;

namespace ACSetup
{
    /// <summary>
    ///   main window
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Native entry points in BIOSInfoLib.dll. needASIO decides whether InstallASIO3 does
        /// anything. setupRegistryOP runs after RLS reports FeatureSetInstall success and before
        /// RecoveryPeripheral is sent. On the app-driven install path, this DLL must pass
        /// IsBRIVERIASignature before FeatureSetInstall is started.
        /// </summary>
        [DllImport("BIOSInfoLib.dll", EntryPoint = "needASIO", CharSet = CharSet.Unicode)]
        public static extern bool needASIO();
        [DllImport("BIOSInfoLib.dll", EntryPoint = "setupRegistryOP", CharSet = CharSet.Unicode)]
        public static extern bool setupRegistryOP();

        /// <summary>
        /// If this or IsDebugROGConsoleProduct returns true, FeatureSetInstall stops before
        /// changing any state and reports failure with code 603.
        /// </summary>
        [DllImport("ProductInfoLib.dll", EntryPoint = "IsROGConsoleProduct")]
        private static extern bool IsROGConsoleProduct();

        [DllImport("ProductInfoLib.dll", EntryPoint = "IsDebugROGConsoleProduct")]
        private static extern bool IsDebugROGConsoleProduct();

        /// <summary>
        /// Fills the real product line and sub-brand. It is called in the RecoveryPeripheral branch
        /// only when one of the two debug queries below returns false, and it then overwrites both
        /// values.
        /// </summary>
        [DllImport("ProductInfoLib.dll", EntryPoint = "QueryProductInfo")]
        private static extern void QueryProductInfo(out uint productLine, out uint subbrand);

        /// <summary>
        /// The debug query returns true when a debug value is available. Both this query and
        /// QueryDebugSubBrand must return true for their values to be used instead of
        /// QueryProductInfo.
        /// </summary>
        [DllImport("ProductInfoLib.dll", EntryPoint = "QueryDebugProductLine")]
        private static extern bool QueryDebugProductLine(out uint productLine);

        [DllImport("ProductInfoLib.dll", EntryPoint = "QueryDebugSubBrand")]
        private static extern bool QueryDebugSubBrand(out uint subBrand);

        /// <summary>
        /// Counts HeartBeat packets from the app that RLS has not answered yet. It goes up in
        /// ProcessStreamPacket and down in ProcessRLSStreamPacket. If it is above 10 when the app
        /// socket drops, the status becomes Error with code 504.
        /// </summary>
        private int _hbCount = 0;
        /// <summary>
        /// Used when the RlsSvcPort variable is absent, empty or not a number; GetConnectionPort
        /// does the lookup.
        /// </summary>
        private static readonly int RlsDefaultPort = 22112;
        private static readonly string RlsListenPortKey = "RlsSvcPort";
        /// <summary>
        /// First port Listen tries to bind. The port actually bound is published under
        /// ACSetupSvcPort as a machine variable and also in a TempState file of the app package.
        /// </summary>
        private static readonly int UWPDefaultPort = 23210;
        private static readonly string UWPListenPortKey = "ACSetupSvcPort";
        /// <summary>
        /// Exit code passed to Application.Current.Shutdown in command mode. It stays 0 unless a
        /// failure path assigns it from an error code.
        /// </summary>
        private int _exitCode = 0;
        private LogService _logger = new LogService();
        private string _sender = "ACSetup";
        /// <summary>
        /// Sent as ProtocolVersion in every packet built for RLS.
        /// </summary>
        private string _protocolVersion = "2";
        /// <summary>
        /// App package version. It is set from the /LocalInstall argument, from a FeatureSetInstall
        /// packet, or from the installed package in ServiceUpdate. It is sent to RLS as Version and
        /// returned to the app as UWPVersion when it is not empty.
        /// </summary>
        private string _version = "";
        /// <summary>
        /// RLS version bundled with the package. It comes from the app packet or from
        /// ExternalServiceVersionList.xml and is compared with the version in the registry to
        /// decide whether to install and whether the install really succeeded.
        /// </summary>
        private string _packageRLSVersion = "";
        /// <summary>
        /// Package family name used for every package lookup and for the TempState path where the
        /// listen port is written.
        /// </summary>
        private static readonly string UWPPfn = "B9ECED6F.ArmouryCrate_qmba6cd70vzyy";
        private int _featureSet = 0;
        private string _modelName = "";
        /// <summary>
        /// Client connection to RLS; null means not connected. The RLS receive loop exits as soon
        /// as it finds this field null.
        /// </summary>
        private LoopbackClientSocket _rlsSocket;
        /// <summary>
        /// Current verified app connection. A new verified connection replaces it atomically, and
        /// the receive loop clears it only if it still holds the socket that dropped.
        /// </summary>
        private LoopbackServerSocket _UWPSocket;
        /// <summary>
        /// True when no install or update is running. While it is false, FeatureSetInstall requests
        /// get the reply Installing and RLS progress packets are passed on to the app; once it is
        /// true, progress packets are only logged.
        /// </summary>
        private bool _isInstallFinish = true;
        private bool _isRLSConnected = false;
        /// <summary>
        /// Holds Initial, Installing, Restart, Complete or Error. GetStatus reports it. If RLS
        /// disconnects while it is not Restart, Complete or Error, the status becomes Error with
        /// code 502.
        /// </summary>
        private string _rlsStatus = "Initial";
        /// <summary>
        /// -1 means no error. Any other value is added as ErrorCode to GetStatus and
        /// GetUpdateStatus replies.
        /// </summary>
        private long _errorCode = -1;
        /// <summary>
        /// Counts reconnect attempts in Connect2RLS. Callers reset it to 0 before each connect
        /// sequence.
        /// </summary>
        private int _retryCount = 0;
        /// <summary>
        /// Win32 share, creation and flag values passed to CreateFile in GetRealPath. Opening with
        /// all three share modes avoids blocking other users of the path.
        /// </summary>
        private const uint FILE_SHARE_READ = 0x00000001;
        private const uint FILE_SHARE_WRITE = 0x00000002;
        private const uint FILE_SHARE_DELETE = 0x00000004;
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        private const uint VOLUME_NAME_DOS = 0x0;
        /// <summary>
        /// User SID taken from /Sid. When it is empty, PackageManager.FindPackagesForUser searches
        /// the current user's packages.
        /// </summary>
        private string _sid = string.Empty;
        private StreamSocketListener _listener;

        #region Functions

        /// <summary>
        ///   Constructor
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // Turned on before Init so that the file and socket work that follows runs under the
            // redirection trust policy; the returned bool is not checked.
            EnableRedirectionGuard();
            // Init is not awaited. It runs up to its first await, and the constructor then goes on
            // parsing arguments while binding the listener completes later.
            Init();

            string[] args = Environment.GetCommandLineArgs();
            if (args.Length >= 2 && args[1] == "/LocalInstall")
            {
                // In command mode, ReturnResult2UWP and the RLS result handlers end the process
                // with an exit code instead of sending packets to the app.
                _isCommandMode = true;
                _version = args.Length >= 3 ? args[2] : string.Empty;
                _logger.DebugLog(_sender, "_version: " + _version, LogType.Verbose);
                if (args.Length >= 4 && !string.IsNullOrEmpty(args[3]))
                {
                    // If the text is not a number, TryParse leaves _featureSet at 0.
                    Int32.TryParse(args[3], out _featureSet);
                    _logger.DebugLog(_sender, "_featureSet: " + _featureSet.ToString(), LogType.Verbose);
                }

                // LocalInstallByCommand is async void. The constructor returns while the install
                // goes on in the background.
                LocalInstallByCommand();
            }
            else if (args.Length >= 2 && args[1] == "/LocalUpdate")
            {
                _logger.DebugLog(_sender, "/LocalUpdate", LogType.Information);
                // /Sid is recognised only directly after the switch, at args[2], with the SID in
                // args[3].
                if (args.Length >= 4 && args[2] == "/Sid")
                {
                    _logger.DebugLog(_sender, "/Sid " + args[3], LogType.Information);
                    _sid = args[3];
                }
                // LocalUpdate is not awaited, and _isCommandMode stays false, so results are sent
                // to the app socket if one is connected rather than ending the process.
                LocalUpdate();
            }
            else if (args.Length >= 2 && args[1] == "/BackgroundUpdate")
            {
                _logger.DebugLog(_sender, "/BackgroundUpdate", LogType.Information);
                if (args.Length >= 4 && args[2] == "/Sid")
                {
                    _logger.DebugLog(_sender, "/Sid " + args[3], LogType.Information);
                    _sid = args[3];
                }
                // The flag has a single effect: it fills the IsBackgroundUpdate field of the
                // LocalUpdate packet sent to RLS.
                _isBackgroundUpdate = true;
                LocalUpdate();
            }
            else if (args.Length == 3 && args[1] == "/Sid")
            {
                _logger.DebugLog(_sender, "/Sid " + args[2], LogType.Information);
                _sid = args[2];
            }
        }

        /// <summary>
        ///   init
        /// </summary>
        private async Task Init()
        {
            _logger.DebugLog(_sender, "Init", LogType.Verbose);
            try
            {
                // Failures of the loopback check are logged only, so the listener is still set up.
                Loopback loopback = new Loopback();
                loopback.CheckUWPLoopback();
            }
            catch (Exception ex)
            {
                _logger.DebugLog(_sender, "CheckUWPLoopbackfail. Message: " + ex.Message, LogType.Error);
            }

            try
            {
                // A failed firewall grant for this executable is logged and Init continues.
                FirewallManager.Instance.GrantAuthorization(System.Reflection.Assembly.GetExecutingAssembly().Location, "ACSETUP");
            }
            catch (Exception ex)
            {
                _logger.DebugLog(_sender, "Add ACSetup to firewall exception list fail. Message: " + ex.Message, LogType.Error);
            }
            // Listen is awaited first, so the port is published before the firewall diagnostics.
            // Those can take about 7 s: up to a 5 s process wait plus up to 40 polls of 50 ms.
            await Listen();
            await LogFirewallStatus();
            // Written last, after both awaited steps. Each of those steps catches its own
            // exceptions, so only a failure of this registry write would keep the flag from being
            // set.
            Registry.LocalMachine.CreateSubKey("SOFTWARE\\\\BRIVERIA\\\\Config", RegistryKeyPermissionCheck.ReadWriteSubTree).SetValue("OnePcakageStatusChecked", "True");
            _logger.DebugLog(_sender, "Init end", LogType.Verbose);
        }

        /// <summary>
        ///   listen for connections from the app
        /// </summary>
        public async Task<bool> Listen()
        {
            _logger.DebugLog(_sender, "Listen", LogType.Verbose);
            bool result = false;
            try
            {
                // Binding starts from the fixed default port. RlsSvcPort and GetConnectionPort are
                // not consulted for the app listener.
                int port = UWPDefaultPort;
                _logger.DebugLog(_sender, "Listen UWPDefaultPort: " + port.ToString(), LogType.Verbose);
                _listener = new StreamSocketListener();
                // The handler is attached before binding, so no connection can arrive without it.
                _listener.ConnectionReceived += listener_ConnectionReceived;
                try
                {
                    // Binds only to the IPv6 loopback address, so only local clients can connect.
                    await _listener.BindEndpointAsync(new HostName("::1"), port.ToString());
                    result = true;
                }
                catch (Exception ex)
                {
                    _logger.DebugLog(_sender, "Listen ex.Message: " + ex.Message, LogType.Verbose);
                    // For this HRESULT, the retry uses a random port from 49152 to 65534, since
                    // the upper bound of Next is exclusive. If that second bind throws, the outer
                    // catch handles it, and Listen returns false without publishing a port.
                    if (ex.HResult == unchecked((int)0x80072740))
                    {
                        _logger.DebugLog(_sender, "Listen 0x80072740", LogType.Verbose);
                        Random r = new Random();
                        port = r.Next(0xC000, 0xFFFF);
                        await _listener.BindEndpointAsync(new HostName("::1"), port.ToString());
                        result = true;
                    }
                    else if (ex.HResult == unchecked((int)0x80072741))
                    {
                        // For this HRESULT, the hosts file is renamed to hostsTemp for the time of
                        // a second bind on the same port. If that bind fails it is only logged,
                        // and the code still goes on to publish the port while returning false.
                        var hostsFile = @"C:\Windows\System32\drivers\etc\hosts";
                        var hostsFileTemp = @"C:\Windows\System32\drivers\etc\hostsTemp";
                        try
                        {
                            if (File.Exists(hostsFile))
                            {
                                File.Move(hostsFile, hostsFileTemp);
                            }
                            await _listener.BindEndpointAsync(new HostName("::1"), port.ToString());
                            result = true;
                        }
                        catch (Exception ex2)
                        {
                            _logger.DebugLog(_sender, "hostsFile ex2.Message: " + ex2.Message, LogType.Verbose);
                        }
                        finally
                        {
                            // Runs whether the retry succeeded or threw, so the hosts file is
                            // moved back whenever hostsTemp exists.
                            if (File.Exists(hostsFileTemp))
                            {
                                File.Move(hostsFileTemp, hostsFile);
                            }
                        }
                    }
                    else
                    {
                        // Any other bind error returns false before a port is published.
                        return result;
                    }
                }
                _logger.DebugLog(_sender, "Listen UWPPort: " + port.ToString(), LogType.Verbose);
                // A machine-level variable is stored system-wide and does not change this
                // process's own environment block.
                Environment.SetEnvironmentVariable(UWPListenPortKey, port.ToString(), EnvironmentVariableTarget.Machine);
                string localAppDataPath = LocalAppDataHelper.GetLocalAppDataPath();
                // Example: with port 23210, the file "Packages\<pfn>\TempState\ACSetupPort.txt"
                // under the local app data folder gets the text "23210".
                string acSetupPortPath = Path.Combine(localAppDataPath, "Packages", UWPPfn, "TempState", "ACSetupPort.txt");
                _logger.DebugLog(_sender, "Listen acSetupPortPath: " + acSetupPortPath, LogType.Verbose);
                // WriteAllText replaces earlier contents. If this write throws, result is already
                // true, so the failure is logged and Listen still returns true.
                System.IO.File.WriteAllText(acSetupPortPath, port.ToString());
            }
            catch (Exception ex)
            {
                _logger.DebugLog(_sender, "ex.Message: " + ex.Message, LogType.Verbose);
            }
            _logger.DebugLog(_sender, "Listen end", LogType.Verbose);
            return result;
        }

        /// <summary>
        ///   connection received
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="args">args</param>
        private async void listener_ConnectionReceived(
            StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
        {
            // An async void event handler. Each incoming connection is checked on its own, and
            // exceptions end up in the catch below.
            _logger.DebugLog(_sender, "listener_ConnectionReceived", LogType.Verbose);

            try
            {
                LoopbackServerSocket newSocket = new LoopbackServerSocket();
                newSocket.SetServerSocket(args.Socket);
                // Both ServerCHAPVerify and ServerCheckOptions must succeed before the socket
                // becomes the current app connection. Either failure closes the new socket and
                // leaves the current one in place.
                if (await newSocket.ServerCHAPVerify())
                {
                    _logger.DebugLog(_sender, "UWP Connect success.", LogType.Verbose);
                    if (await newSocket.ServerCheckOptions())
                    {
                        // Interlocked.Exchange installs the new socket and returns the previous
                        // one, which is then closed, so only the latest verified connection stays
                        // open here.
                        Interlocked.Exchange(ref _UWPSocket, newSocket)?.Close();
                        StartReceiveTask();
                    }
                    else
                    {
                        newSocket.Close();
                    }
                }
                else
                {
                    _logger.DebugLog(_sender, "ServerCHAPVerify fail.", LogType.Verbose);
                    newSocket.Close();
                    newSocket = null;
                }
            }
            catch (Exception ex)
            {
                _logger.DebugLog(_sender, "ex.Message: " + ex.Message, LogType.Verbose);
            }
            _logger.DebugLog(_sender, "listener_ConnectionReceived end", LogType.Verbose);
        }

        /// <summary>
        ///   start get data from socket
        /// </summary>
        private void StartReceiveTask()
        {
            _logger.DebugLog(_sender, "StartReceiveTask", LogType.Verbose);
            // The socket is captured now, so the loop keeps reading this connection even if
            // _UWPSocket is replaced later.
            LoopbackServerSocket socket = _UWPSocket;
            // The returned task is not kept; StartReceiveInternal catches its own exceptions.
            Task.Run(() => { return StartReceiveInternal(socket); });
            _logger.DebugLog(_sender, "StartReceiveTask end", LogType.Verbose);
        }

        /// <summary>
        ///   get data from socket
        /// </summary>
        private async Task StartReceiveInternal(LoopbackServerSocket socket)
        {
            _logger.DebugLog(_sender, "StartReceiveInternal", LogType.Verbose);
            try
            {
                while (true)
                {
                    // The captured socket is null only if _UWPSocket was cleared between the
                    // exchange and the capture. In that case the loop exits at once.
                    if (socket == null)
                    {
                        break;
                    }
                    else
                    {
                        // ConfigureAwait(false) resumes on a pool thread. That is why UI work such
                        // as Close and Shutdown goes through Dispatcher.Invoke.
                        var rawBuffer = await socket.ReceiveAsync().ConfigureAwait(false);

                        // A null buffer is taken as the end of the connection.
                        if (rawBuffer == null)
                        {
                            _logger.DebugLog(_sender, "rawBuffer == null", LogType.Error);
                            socket.Close();
                            // The field is cleared only if it still holds this socket. Example: if
                            // a second app connection has already replaced it, the newer socket is
                            // kept.
                            Interlocked.CompareExchange(ref _UWPSocket, null, socket);
                            // Example: the app sent 12 HeartBeats and RLS answered 1, so _hbCount
                            // is 11, which is above 10, and GetStatus then reports Error with code
                            // 504.
                            if (_hbCount > 10)
                            {
                                _logger.DebugLog(_sender, "HeartBeat error", LogType.Error);
                                _rlsStatus = "Error";
                                _errorCode = 504;
                            }
                            break;
                        }
                        else
                        {
                            _logger.DebugLog(_sender, "Receive data", LogType.Verbose);
                            GamingCenter.SDK.BriveriaValueSet packet = new GamingCenter.SDK.BriveriaValueSet();
                            packet.Deserialize(rawBuffer);
                            // ProcessStreamPacket is async void and not awaited. The next
                            // ReceiveAsync starts at once, so two packets can be handled at the
                            // same time.
                            ProcessStreamPacket(packet);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in the loop, for example from Deserialize, closes the main window
                // through the UI dispatcher.
                this.Dispatcher.Invoke(() =>
                {
                    Close();
                });
                _logger.DebugLog(_sender, "ex.Message: " + ex.Message, LogType.Verbose);
            }
            _logger.DebugLog(_sender, "StartReceiveInternal end", LogType.Verbose);
        }

        /// <summary>
        ///   process stream packet
        /// </summary>
        /// <param name="packet">packet</param>
        private async void ProcessStreamPacket(GamingCenter.SDK.BriveriaValueSet packet)
        {
            _logger.DebugLog(_sender, "ProcessStreamPacket", LogType.Verbose);
            // Packets without a Command key are ignored.
            if (packet.ContainKey("Command"))
            {
                if (packet.Get<string>("Command") == "GetStatus")
                {
                    _logger.DebugLog(_sender, "ProcessStreamPacket GetStatus", LogType.Verbose);
                    // GetStatus and GetUpdateStatus reply with _rlsStatus and add ErrorCode only
                    // when a code has been recorded.
                    if (_errorCode != -1)
                    {
                        ReturnResult2UWP("GetStatus", _rlsStatus, _errorCode);
                    }
                    else
                    {
                        ReturnResult2UWP("GetStatus", _rlsStatus);
                    }
                }
                else if (packet.Get<string>("Command") == "GetUpdateStatus")
                {
                    _logger.DebugLog(_sender, "ProcessStreamPacket GetUpdateStatus", LogType.Verbose);
                    if (_errorCode != -1)
                    {
                        ReturnResult2UWP("GetUpdateStatus", _rlsStatus, _errorCode);
                    }
                    else
                    {
                        ReturnResult2UWP("GetUpdateStatus", _rlsStatus);
                    }
                }
                else if (packet.Get<string>("Command") == "FeatureSetInstall")
                {
                    _logger.DebugLog(_sender, "ProcessStreamPacket FeatureSetInstall", LogType.Verbose);
                    // A new install starts only when none is running. Otherwise the reply is
                    // Installing and the packet's fields are not read.
                    if (_isInstallFinish)
                    {
                        // Each field is optional; a missing key keeps the value from the command
                        // line or from an earlier request.
                        if (packet.ContainKey("Version"))
                        {
                            _version = packet.Get<string>("Version");
                            _logger.DebugLog(_sender, "ProcessStreamPacket FeatureSetInstall Version: " + _version, LogType.Verbose);
                        }
                        if (packet.ContainKey("PackageRLSVersion"))
                        {
                            _packageRLSVersion = packet.Get<string>("PackageRLSVersion");
                            _logger.DebugLog(_sender, "ProcessStreamPacket FeatureSetInstall PackageRLSVersion: " + _packageRLSVersion, LogType.Verbose);
                        }
                        if (packet.ContainKey("FeatureSet"))
                        {
                            _featureSet = packet.Get<Int32>("FeatureSet");
                            _logger.DebugLog(_sender, "ProcessStreamPacket FeatureSetInstall FeatureSet: " + _featureSet.ToString(), LogType.Verbose);
                        }
                        // Both native libraries next to the running executable must pass the
                        // signature check before any installer runs.
                        var parentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                        if (IsBRIVERIASignature(Path.Combine(parentDirectory, "BIOSInfoLib.dll")) && IsBRIVERIASignature(Path.Combine(parentDirectory, "ProductInfoLib.dll")))
                        {
                            // FeatureSetInstall runs on the thread pool and is awaited. It returns
                            // once the command has been sent, and the final result arrives later
                            // through the RLS receive loop.
                            await Task.Run(() => { return FeatureSetInstall(); });
                        }
                        else
                        {
                            ReturnResult2UWP("FeatureSetInstall", "Fail");
                        }
                    }
                    else
                    {
                        _logger.DebugLog(_sender, "ProcessStreamPacket Installing", LogType.Verbose);
                        ReturnResult2UWP("FeatureSetInstall", "Installing");
                    }
                }
                else if (packet.Get<string>("Command") == "HeartBeat")
                {
                    // Counted before checking the RLS connection, so HeartBeats answered with Fail
                    // also raise the counter.
                    _hbCount++;
                    _logger.DebugLog(_sender, "ProcessStreamPacket HeartBeat", LogType.Verbose);
                    if (!_isRLSConnected)
                    {
                        _logger.DebugLog(_sender, "HeartBeat: _isRLSConnected == false", LogType.Verbose);
                        ReturnResult2UWP("HeartBeat", "Fail");
                    }
                    else if (!await WriteCommand2RLS("HeartBeat"))
                    {
                        _isInstallFinish = true;
                        _rlsStatus = "Error";
                        _errorCode = 501;
                    }
                }
                else if (packet.Get<string>("Command") == "CloseACSetup")
                {
                    _logger.DebugLog(_sender, "ProcessStreamPacket CloseACSetup", LogType.Verbose);
                    try
                    {
                        // Removes the extracted packages next to the ACSetup folder before the
                        // process exits.
                        DeleteTempFile();
                        this.Dispatcher.Invoke(() =>
                        {
                            // Shutdown must run on the UI thread, while this handler runs on a
                            // pool thread.
                            Application.Current.Shutdown();
                        });
                    }
                    catch (Exception ex)
                    {
                        _logger.DebugLog(_sender, "ProcessStreamPacket CloseACSetup error: " + ex.Message, LogType.Verbose);
                    }
                }
                else if (packet.Get<string>("Command") == "Reboot")
                {
                    _logger.DebugLog(_sender, "ProcessStreamPacket Reboot", LogType.Verbose);
                    try
                    {
                        DeleteTempFile();
                        this.Dispatcher.Invoke(() =>
                        {
                            // Starts an immediate restart through shutdown.exe; this process is
                            // not shut down by itself first.
                            Process.Start("shutdown.exe", "-r -t 0");
                        });
                    }
                    catch (Exception ex)
                    {
                        _logger.DebugLog(_sender, "ProcessStreamPacket Reboot error: " + ex.Message, LogType.Verbose);
                    }
                }
            }
            _logger.DebugLog(_sender, "ProcessStreamPacket end", LogType.Verbose);
        }

        /// <summary>
        ///   Get connection port
        /// </summary>
        /// <param name="listenPortKey">listenPortKey</param>
        /// <param name="defaultPort">defaultPort</param>
        private int GetConnectionPort(string listenPortKey, int defaultPort)
        {
            _logger.DebugLog(_sender, "GetConnectionPort", LogType.Verbose);
            // Example: RlsSvcPort = "22150" gives 22150. An unset or empty variable gives the
            // default, and "abc" makes int.Parse throw, which is logged before the default is
            // returned.
            int port = defaultPort;
            try
            {
                // Reads the variable from this process's environment block.
                string listenPortValue = Environment.GetEnvironmentVariable(listenPortKey);
                if (!string.IsNullOrEmpty(listenPortValue))
                {
                    port = int.Parse(listenPortValue);
                }
            }
            catch (Exception ex)
            {
                _logger.DebugLog(_sender, "ex.Message: " + ex.Message, LogType.Verbose);
            }
            _logger.DebugLog(_sender, "GetConnectionPort end port: " + port.ToString(), LogType.Verbose);
            return port;
        }

        /// <summary>
        ///   connect to rls
        /// </summary>
        private async Task<bool> Connect2RLS()
        {
            _logger.DebugLog(_sender, "Connect2RLS", LogType.Verbose);
            bool result = false;
            try
            {
                int rlsPort = GetConnectionPort(RlsListenPortKey, RlsDefaultPort);
                // RLS is reached over IPv4 loopback, while the app listener is bound to IPv6
                // loopback.
                _rlsSocket = new LoopbackClientSocket("127.0.0.1", rlsPort);
                // Must be set before Connect.
                _rlsSocket.EnableSecurity = true;
                _logger.DebugLog(_sender, "Try to connect RLS on port " + rlsPort.ToString(), LogType.Debug);
                if (await _rlsSocket.Connect().ConfigureAwait(false))
                {
                    _logger.DebugLog(_sender, "Connect RLS succcess, port " + rlsPort.ToString(), LogType.Debug);
                    // The receive loop starts before this returns true. The caller sets
                    // _isRLSConnected only after the await completes.
                    StartRLSReceiveTask();
                    result = true;
                }
                else
                {
                    _logger.DebugLog(_sender, "Connect RLS Fail", LogType.Error);

                    // Up to 12 retries, 5 s apart, give 13 attempts and about 60 s of waiting.
                    // Each retry is a recursive call that creates a new client socket. The counter
                    // is reset here only when the retries are used up.
                    if (_retryCount < 12)
                    {
                        _retryCount++;
                        await Task.Delay(5000);
                        _logger.DebugLog(_sender, "Retry connect RLS", LogType.Error);
                        result = await Connect2RLS();
                    }
                    else
                    {
                        _logger.DebugLog(_sender, "Retry connect RLS Fail", LogType.Error);
                        // After the last failed attempt, the socket is cleared so the receive loop
                        // and the send calls see no connection.
                        _rlsSocket = null;
                        result = false;
                        _retryCount = 0;
                    }
                }
            }
            catch (Exception)
            {
                // An exception clears the socket and returns false without further retries, and
                // the retry counter is not reset here.
                _logger.DebugLog(_sender, "Connect2RLS Exception", LogType.Error);
                _rlsSocket = null;
                result = false;
            }
            _logger.DebugLog(_sender, "Connect2RLS end", LogType.Verbose);
            return result;
        }

        /// <summary>
        ///   start get rls data from socket
        /// </summary>
        private void StartRLSReceiveTask()
        {
            _logger.DebugLog(_sender, "StartRLSReceiveTask", LogType.Verbose);
            // StartRLSReceiveInternal is async void, so this task finishes at its first await.
            // Errors are handled inside the loop.
            Task.Run(() => { StartRLSReceiveInternal(); });
            _logger.DebugLog(_sender, "StartRLSReceiveTask end", LogType.Verbose);
        }

        /// <summary>
        ///   get data from RLS socket
        /// </summary>
        private async void StartRLSReceiveInternal()
        {
            _logger.DebugLog(_sender, "StartRLSReceiveInternal", LogType.Verbose);
            try
            {
                while (true)
                {
                    // The field is re-read on every pass, so the loop ends after the disconnect
                    // branch below sets it to null.
                    if (_rlsSocket == null)
                    {
                        break;
                    }
                    else
                    {
                        var rawBuffer = await _rlsSocket.ReceiveAsync().ConfigureAwait(false);

                        if (rawBuffer == null)
                        {
                            _logger.DebugLog(_sender, "StartRLSReceiveInternal rawBuffer == null", LogType.Verbose);
                            // Clearing the socket and _isRLSConnected makes the next
                            // FeatureSetInstall or ServiceUpdate call Connect2RLS again.
                            _rlsSocket.Close();
                            _rlsSocket = null;
                            _isRLSConnected = false;
                            // A disconnect counts as an error only before a final status. Example:
                            // after Complete it is just logged; during Installing the status
                            // becomes Error 502 and the app is told.
                            if(_rlsStatus != "Restart" && _rlsStatus != "Complete" && _rlsStatus != "Error")
                            {
                                _logger.DebugLog(_sender, "Disconnect before finish", LogType.Verbose);
                                _rlsStatus = "Error";
                                _errorCode = 502;
                                ReturnResult2UWP("Error", "Error", 502);
                            }
                        }
                        else
                        {
                            _logger.DebugLog(_sender, "StartRLSReceiveInternal Receive data ", LogType.Verbose);
                            GamingCenter.SDK.BriveriaValueSet packet = new GamingCenter.SDK.BriveriaValueSet();
                            packet.Deserialize(rawBuffer);
                            // Not awaited, so the next receive begins while this packet is still
                            // being handled.
                            ProcessRLSStreamPacket(packet);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(() =>
                {
                    Close();
                });
                _logger.DebugLog(_sender, "ex.Message: " + ex.Message, LogType.Verbose);
            }
            _logger.DebugLog(_sender, "StartRLSReceiveInternal end", LogType.Verbose);
        }

        /// <summary>
        ///   write command to RLS
        /// </summary>
        /// <param name="command">command</param>
        private async Task<bool> WriteCommand2RLS(string command)
        {
            _logger.DebugLog(_sender, "WriteCommand2RLS command: " + command + " Version: " + _version, LogType.Debug);
            // Returns false without sending and without telling the app when RLS is not connected.
            // Callers then set Error 501 themselves.
            if (!_isRLSConnected)
            {
                return false;
            }
            try
            {
                GamingCenter.SDK.BriveriaValueSet valueSet = new GamingCenter.SDK.BriveriaValueSet();
                // Every command carries Sender, ProtocolVersion, Version and Command.
                valueSet.Set("Sender", _sender);
                valueSet.Set("ProtocolVersion", _protocolVersion);
                valueSet.Set("Version", _version);
                valueSet.Set("Command", command);

                // Only FeatureSetInstall adds the feature set value.
                if (command == "FeatureSetInstall")
                {
                    valueSet.Set("FeatureSet", _featureSet);
                }
                if (_rlsSocket != null && !await _rlsSocket.SendAsync(valueSet.Serialize()))
                {
                    // On a failed send, the failure is reported under the command's own name only
                    // for NeedLocalUpdate and LocalUpdate. Example: a failed HeartBeat or
                    // RecoveryPeripheral send is reported to the app as FeatureSetInstall Fail.
                    if (command == "NeedLocalUpdate" || command == "LocalUpdate")
                    {
                        ReturnResult2UWP(command, "Fail");
                    }
                    else
                    {
                        ReturnResult2UWP("FeatureSetInstall", "Fail");
                    }
                    _rlsStatus = "Error";
                    _errorCode = 501;
                    _logger.DebugLog(_sender, "Send Command to RLS Fail", LogType.Error);
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.DebugLog(_sender, "WriteCommand2RLS error: " + ex.Message, LogType.Error);
                return false;
            }
            _logger.DebugLog(_sender, "WriteCommand2RLS end", LogType.Verbose);
            return true;
        }

        /// <summary>
        ///   return result to UWP
        /// </summary>
        /// <param name="command">command</param>
        /// <param name="result">result</param>
        /// <param name="errorCode">errorCode</param>
        private async Task ReturnResult2UWP(string command, string result, long errorCode = -1)
        {
            _logger.DebugLog(_sender, "ReturnResult2UWP command: " + command + " result: " + result + " errorCode: " + errorCode.ToString(), LogType.Verbose);
            try
            {
                // Command mode sends no packet; every call, successful or not, ends the process.
                if (_isCommandMode)
                {
                    // "Fail" replaces any code passed in. Example: ("FeatureSetInstall", "Fail",
                    // 501) exits with code 1; ("x", "Done", 7) exits with 7; ("x", "Done") keeps
                    // the current _exitCode.
                    if (result == "Fail")
                    {
                        errorCode = 1;
                    }
                    if (errorCode != -1)
                    {
                        _exitCode = Convert.ToInt32(errorCode);
                    }
                    this.Dispatcher.Invoke(() =>
                    {
                        Application.Current.Shutdown(_exitCode);
                    });
                }
                else if (_UWPSocket != null)
                {
                    GamingCenter.SDK.BriveriaValueSet valueSet = new GamingCenter.SDK.BriveriaValueSet();
                    valueSet.Set("Command", command);
                    valueSet.Set("Result", result);
                    if (errorCode != -1)
                    {
                        // ErrorCode is added only when a real code was given.
                        valueSet.Set("ErrorCode", errorCode);
                    }
                    if (!string.IsNullOrEmpty(_version))
                    {
                        valueSet.Set("UWPVersion", _version);
                    }
                    // Callers do not await this method, so send errors end up in the catch below
                    // rather than reaching them.
                    await _UWPSocket.SendAsync(valueSet.Serialize());
                }
            }
            catch (Exception ex)
            {
                _logger.DebugLog(_sender, @"ReturnResult2UWP error: " + ex.Message, LogType.Error);
            }
            _logger.DebugLog(_sender, "ReturnResult2UWP end", LogType.Verbose);
        }

        /// <summary>
        /// Set to true only by the /LocalInstall switch in the constructor.
        /// </summary>
        private bool _isCommandMode = false;
        /// <summary>
        /// Set by /BackgroundUpdate and sent to RLS as IsBackgroundUpdate in the LocalUpdate
        /// packet.
        /// </summary>
        private bool _isBackgroundUpdate = false;
        /// <summary>
        ///   process RLS stream packet
        /// </summary>
        /// <param name="packet">packet</param>
        private async void ProcessRLSStreamPacket(GamingCenter.SDK.BriveriaValueSet packet)
        {
            _logger.DebugLog(_sender, "ProcessRLSStreamPacket", LogType.Verbose);
            // The whole incoming packet is logged before it is handled.
            _logger.DebugLog(_sender, "packet: " + packet.ToString(), LogType.Verbose);

            try
            {
                if (packet.ContainKey("Command"))
                {
                    // A successful FeatureSetInstall reply is the first of two steps. It leads to
                    // RecoveryPeripheral, whose reply completes the install.
                    if (packet.Get<string>("Command") == "FeatureSetInstall")
                    {
                        if (packet.ContainKey("Result"))
                        {
                            if (packet.Get<string>("Result") == "Success")
                            {
                                _logger.DebugLog(_sender, "Command: " + packet.Get<string>("Command") + "  Result: " + packet.Get<string>("Result"), LogType.Verbose);

                                // The result of the native registry step is ignored; it always
                                // runs before RecoveryPeripheral is requested.
                                setupRegistryOP();
                                // If the send fails, the install is marked finished with Error
                                // 501. WriteCommand2RLS has already told the app.
                                if (!await WriteCommand2RLS("RecoveryPeripheral"))
                                {
                                    _isInstallFinish = true;
                                    _rlsStatus = "Error";
                                    _errorCode = 501;
                                    return;
                                }
                            }
                            else
                            {
                                _logger.DebugLog(_sender, "Install fail", LogType.Error);
                                if (packet.ContainKey("ErrorCode"))
                                {
                                    _logger.DebugLog(_sender, "ErrorCode: " + packet.Get<long>("ErrorCode"), LogType.Error);
                                    _errorCode = packet.Get<long>("ErrorCode");
                                    // In command mode the process exits with the code from RLS.
                                    // Example: ErrorCode 42 gives exit code 42. A code outside the
                                    // Int32 range makes Convert throw, and the outer catch logs
                                    // it.
                                    if (_isCommandMode)
                                    {
                                        _exitCode = Convert.ToInt32(packet.Get<long>("ErrorCode"));
                                        this.Dispatcher.Invoke(() =>
                                        {
                                            Application.Current.Shutdown(_exitCode);
                                        });
                                    }
                                }
                                _isInstallFinish = true;
                                _rlsStatus = "Error";
                                if (_UWPSocket != null)
                                {
                                    // The failure packet from RLS is passed on to the app with its
                                    // Command reset to FeatureSetInstall.
                                    packet.Set("Command", "FeatureSetInstall");
                                    await _UWPSocket.SendAsync(packet.Serialize());
                                }
                            }
                        }
                        else
                        {
                            // A reply without a Result counts as a protocol error and ends the
                            // install with Error 501.
                            _logger.DebugLog(_sender, "Protocol error", LogType.Error);
                            _isInstallFinish = true;
                            _rlsStatus = "Error";
                            _errorCode = 501;
                            ReturnResult2UWP("FeatureSetInstall", "Fail");
                        }
                    }
                    else if (packet.Get<string>("Command") == "RecoveryPeripheral")
                    {
                        if (packet.ContainKey("Result"))
                        {
                            if (packet.Get<string>("Result") == "Success")
                            {
                                _logger.DebugLog(_sender, "Install Success", LogType.Debug);

                                uint productLine = 0;
                                uint subBrand = 0;
                                try
                                {
                                    // The || short-circuits: if the debug product line query
                                    // returns false, the debug sub-brand query is skipped, and
                                    // QueryProductInfo overwrites both values.
                                    if (!QueryDebugProductLine(out productLine) || !QueryDebugSubBrand(out subBrand))
                                    {
                                        _logger.DebugLog(_sender, "QueryProductInfo", LogType.Debug);
                                        QueryProductInfo(out productLine, out subBrand);
                                    }                                   
                                    _logger.DebugLog(_sender, "ProcessRLSStreamPacket _productLine: " + productLine, LogType.Verbose);
                                    _logger.DebugLog(_sender, "ProcessRLSStreamPacket _subBrand: " + subBrand, LogType.Verbose);
                                }
                                catch (Exception ex)
                                {
                                    _logger.DebugLog(_sender, "Get Product Line ex: " + ex.Message, LogType.Error);
                                }
                                if ((productLine == 1 || productLine == 2) && (subBrand == 1 || subBrand == 2))
                                {
                                    bool isRestart = false;
                                    _logger.DebugLog(_sender, "Check restart", LogType.Verbose);
                                    try
                                    {
                                        var parentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                                        _logger.DebugLog(_sender, "acsetupPath: " + parentDirectory, LogType.Verbose);
                                        _logger.DebugLog(_sender, "AsCheckAMDDriver", LogType.Debug);
                                        // The tool runs only if its signature passes. Exit code 1
                                        // means a restart is needed; any other code, including
                                        // mapped error codes from startProcessAndWait, leads to
                                        // Complete.
                                        if (IsBRIVERIASignature(Path.Combine(parentDirectory, "AsCheckAMDDriver.exe")) && startProcessAndWait(Path.Combine(parentDirectory, "AsCheckAMDDriver.exe"), "") == 1)
                                        {
                                            isRestart = true;
                                        }
                                        _logger.DebugLog(_sender, "Check restart finish", LogType.Debug);
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.DebugLog(_sender, "Check restart Exception: " + ex.Message, LogType.Debug);
                                    }

                                    if (isRestart)
                                    {
                                        _logger.DebugLog(_sender, "Restart", LogType.Verbose);
                                        _rlsStatus = "Restart";
                                        // The Result is rewritten so that the app sees Restart
                                        // instead of Success in the forwarded packet.
                                        packet.Set<string>("Result", "Restart");
                                    }
                                    else
                                    {
                                        _logger.DebugLog(_sender, "Complete", LogType.Verbose);
                                        _rlsStatus = "Complete";
                                    }
                                }
                                else
                                {
                                    _logger.DebugLog(_sender, "Complete", LogType.Verbose);
                                    _rlsStatus = "Complete";
                                }
                                // In command mode the process exits with 0 whether the status is
                                // Restart or Complete.
                                if (_isCommandMode)
                                {
                                    this.Dispatcher.Invoke(() =>
                                    {
                                        Application.Current.Shutdown(0);
                                    });
                                }
                            }
                            else
                            {
                                _logger.DebugLog(_sender, "Install fail", LogType.Error);
                                if (packet.ContainKey("ErrorCode"))
                                {
                                    _logger.DebugLog(_sender, "ErrorCode: " + packet.Get<long>("ErrorCode"), LogType.Error);
                                    _errorCode = packet.Get<long>("ErrorCode");
                                    if (_isCommandMode)
                                    {
                                        _exitCode = Convert.ToInt32(packet.Get<long>("ErrorCode"));
                                        this.Dispatcher.Invoke(() =>
                                        {
                                            Application.Current.Shutdown(_exitCode);
                                        });
                                    }
                                }
                                _rlsStatus = "Error";
                            }

                            // Success and failure replies are both passed on to the app as
                            // FeatureSetInstall, after _rlsStatus has been updated.
                            if (_UWPSocket != null)
                            {
                                packet.Set("Command", "FeatureSetInstall");
                                await _UWPSocket.SendAsync(packet.Serialize());
                            }
                            // The install counts as finished only after the reply has been
                            // forwarded, so Status packets are passed on until this point.
                            _isInstallFinish = true;
                        }
                        else
                        {
                            _logger.DebugLog(_sender, "Protocol error", LogType.Error);
                            _isInstallFinish = true;
                            _rlsStatus = "Error";
                            _errorCode = 501;
                            ReturnResult2UWP("FeatureSetInstall", "Fail");
                        }
                    }
                    else if (packet.Get<string>("Command") == "HeartBeat")
                    {
                        // Each HeartBeat reply from RLS cancels one app HeartBeat and is passed on
                        // to the app unchanged.
                        _hbCount--;
                        _logger.DebugLog(_sender, "ProcessRLSStreamPacket HeartBeat", LogType.Verbose);
                        if (_UWPSocket != null)
                        {
                            await _UWPSocket.SendAsync(packet.Serialize());
                        }
                    }
                    else if (packet.Get<string>("Command") == "NeedLocalUpdate" )
                    {
                        _logger.DebugLog(_sender, "ProcessRLSStreamPacket: NeedLocalUpdate", LogType.Warning);
                        if (packet.ContainKey("Result"))
                        {
                            // Installing means RLS is already working on the update.
                            if (packet.Get<string>("Result") == "Installing")
                            {
                                _logger.DebugLog(_sender, "Installing", LogType.Information);
                                _rlsStatus = "Installing";
                            }
                            else
                            {
                                // Any other Result is read as an update count. Example: "3" sends
                                // LocalUpdate; "0" marks Complete. Text that is not a number makes
                                // Int32.Parse throw, the outer catch logs it, and nothing is
                                // forwarded.
                                int rlsUpdateCount = Int32.Parse(packet.Get<string>("Result"));
                                if (rlsUpdateCount != 0)
                                {
                                    _logger.DebugLog(_sender, "cmd: LocalUpdate  PackageVersion: " + _version, LogType.Warning);
                                    _logger.DebugLog(_sender, "Need Local Update RLSUpdateCount: " + rlsUpdateCount, LogType.Information);

                                    // The packet is built here rather than through
                                    // WriteCommand2RLS so it can carry IsBackgroundUpdate. A
                                    // failed send is only logged, and the status is still set to
                                    // Installing.
                                    GamingCenter.SDK.BriveriaValueSet localUpdatePacket = new GamingCenter.SDK.BriveriaValueSet();
                                    localUpdatePacket.Set("Sender", _sender);
                                    localUpdatePacket.Set("ProtocolVersion", _protocolVersion);
                                    localUpdatePacket.Set("Version", _version);
                                    localUpdatePacket.Set("IsBackgroundUpdate", _isBackgroundUpdate);
                                    localUpdatePacket.Set("Command", "LocalUpdate");
                                    if (!await _rlsSocket.SendAsync(localUpdatePacket.Serialize()))
                                    {
                                        _logger.DebugLog(_sender, "Send cmd Fail", LogType.Error);
                                    }
                                    _rlsStatus = "Installing";
                                    
                                }
                                else
                                {
                                    _logger.DebugLog(_sender, "Do not Need Local Update", LogType.Information);
                                    _rlsStatus = "Complete";
                                    _isInstallFinish = true;
                                }
                            }
                            // The NeedLocalUpdate reply is passed on to the app for both the
                            // Installing result and a numeric count.
                            if (_UWPSocket != null)
                            {
                                await _UWPSocket.SendAsync(packet.Serialize());
                            }
                        }
                        else
                        {
                            _logger.DebugLog(_sender, "Protocol error", LogType.Error);
                            _rlsStatus = "Error";
                            _errorCode = 501;
                            _isInstallFinish = true;
                            // The protocol error is reported to the app under the NeedLocalUpdate
                            // name.
                            ReturnResult2UWP(packet.Get<string>("Command"), "Fail");
                        }
                    }
                    else if (packet.Get<string>("Command") == "LocalUpdate")
                    {
                        _logger.DebugLog(_sender, "LocalUpdate", LogType.Warning);
                        // Only Result "Success" completes the update. A missing Result or any
                        // other value counts as an error.
                        if (packet.ContainKey("Result") && packet.Get<string>("Result") == "Success")
                        {
                            _logger.DebugLog(_sender, "LocalUpdate success" , LogType.Information);
                            _rlsStatus = "Complete";
                            _isInstallFinish = true;
                        }
                        else
                        {
                            _logger.DebugLog(_sender, "LocalUpdate Result: " + packet.Get<string>("Result"), LogType.Information);
                            // ErrorCode is optional. Without it, _errorCode keeps any earlier
                            // value.
                            if (packet.ContainKey("ErrorCode"))
                            {
                                _logger.DebugLog(_sender, "LocalUpdate Error, ErrorCode: " + packet.Get<long>("ErrorCode"), LogType.Error);
                                _errorCode = packet.Get<long>("ErrorCode");
                            }
                            _rlsStatus = "Error";
                            _isInstallFinish = true;
                        }
                        // The LocalUpdate reply is passed on unchanged in both cases.
                        if (_UWPSocket != null)
                        {
                            await _UWPSocket.SendAsync(packet.Serialize());
                        }
                    }
                }
                else if (packet.ContainKey("Status"))
                {                 
                    // Progress reaches the app only while an install is running. After
                    // _isInstallFinish is set it is logged and dropped.
                    if (!_isInstallFinish)
                    {
                        if (_UWPSocket != null)
                        {
                            await _UWPSocket.SendAsync(packet.Serialize());
                        }
                        _logger.DebugLog(_sender, "install progress Status: " + packet.Get<string>("Status") + " Name: " + packet.Get<string>("Name") + " Progress: "
                            + packet.Get<int>("Progress"), LogType.Debug);
                    }
                    else
                    {
                        _logger.DebugLog(_sender, "_isRecoveryFinish == true, but receive Status: " + packet.Get<string>("Status"), LogType.Debug);
                    }
                }
                else
                {
                    // A packet with neither Command nor Status is a protocol error and is reported
                    // as FeatureSetInstall Fail.
                    _logger.DebugLog(_sender, "Protocol error", LogType.Error);
                    ReturnResult2UWP("FeatureSetInstall", "Fail");
                }

            }
            catch (Exception ex)
            {
                _logger.DebugLog(_sender, "ProcessRLSStreamPacket Error: " + ex.Message, LogType.Error);
            }
            _logger.DebugLog(_sender, "ProcessRLSStreamPacket end", LogType.Verbose);
        }

        /// <summary>
        ///   install functionality
        /// </summary>
        private async Task FeatureSetInstall()
        {
            _logger.DebugLog(_sender, "FeatureSetInstall", LogType.Verbose);

            // This check runs before any state changes. In command mode the "Fail" result turns
            // 603 into exit code 1.
            if (IsROGConsoleProduct() || IsDebugROGConsoleProduct())
            {
                ReturnResult2UWP("FeatureSetInstall", "Fail", 603);
                return;
            }
            // The install is marked busy before the long steps, so repeated requests from the app
            // get the reply Installing.
            _isInstallFinish = false;
            _rlsStatus = "Installing";
            // Deletes the stored display feature-set file before installing; a missing file or
            // folder is ignored.
            RemoveFileIfExists(@"C:\ProgramData\BRIVERIA\ARMOURY CRATE Service\Setting\{371226a5-0a24-4aec-8060-a19b3878a3d5}\DisplayFeatureSet.asusvs");
            // ASIO3 runs before the RLS setup and blocks this task while its installer runs, for
            // up to 10 minutes.
            InstallASIO3();

            // Two progress packets, 0 then 5, are sent one after the other before the RLS setup
            // starts.
            await UpdateInstallRLSMaxProgress(0);
            await UpdateInstallRLSMaxProgress(5);

            // A result of 0 means the setup ran and, unless the version check failed, the
            // installed RLS is at least the packaged version.
            int exitCode = await InstallRLS();

            

            if (exitCode != 0)
            {
                _logger.DebugLog(_sender, "InstallRLS fail", LogType.Error);
                _isInstallFinish = true;
                _rlsStatus = "Error";
                // In app mode the setup's exit code is sent as ErrorCode; _errorCode itself is not
                // set on this path.
                ReturnResult2UWP("FeatureSetInstall", "Fail", exitCode);
                return;
            }

            // An existing RLS connection is reused; otherwise connecting retries for up to about
            // 60 s.
            if (!_isRLSConnected)
            {
                _retryCount = 0;
                _isRLSConnected = await Connect2RLS();
                if (!_isRLSConnected)
                {
                    _isInstallFinish = true;
                    _rlsStatus = "Error";
                    _errorCode = 501;
                    ReturnResult2UWP("FeatureSetInstall", "Fail", 501);
                    return;
                }
            }
            if (!await WriteCommand2RLS("FeatureSetInstall"))
            {
                _isInstallFinish = true;
                _rlsStatus = "Error";
                _errorCode = 501;
                return;
            }
            // The install stays Installing here. Completion arrives through the FeatureSetInstall
            // and RecoveryPeripheral replies in ProcessRLSStreamPacket.
            _rlsStatus = "Installing";
            _logger.DebugLog(_sender, "First Launch end", LogType.Verbose);
        }

        private int startProcessAndWait(string fileName, string arg)
        {
            _logger.DebugLog(_sender + " startProcessAndWait", "fileName: " + fileName + " arg: " + arg, LogType.Verbose);

            int exitCode;

            try
            {
                // Runs the program hidden and without the shell.
                ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arg);
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;

                using (Process installer = Process.Start(startInfo))
                {
                    // Waits up to 600000 ms, which is 10 minutes, and ignores the wait's result.
                    // If the process is still running, reading ExitCode throws, and the general
                    // catch returns that exception's HResult.
                    installer.WaitForExit(600000);
                    _logger.DebugLog(_sender + " startProcessAndWait", "ExitCode: " + installer.ExitCode, LogType.Information);
                    exitCode = installer.ExitCode;
                }
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                // Native error 1260 is turned into 20003 so callers get a fixed code for it.
                if (e.NativeErrorCode == 1260)
                {
                    _logger.DebugLog(_sender + " startProcessAndWait", "NativeErrorCode == 1260", LogType.Information);
                    exitCode = 20003;
                }
                else
                {
                    _logger.DebugLog(_sender + " startProcessAndWait", "Error: " + e.Message, LogType.Information);
                    // Other start failures return the exception's HResult, which is non-zero, so
                    // callers treat them as failure.
                    exitCode = e.HResult;
                }
            }
            catch (Exception ex)
            {
                _logger?.DebugLog(_sender, "startProcessAndWait failed, filename:" + fileName + " arg:" + arg + ", exception:" + ex.Message, LogType.Error);
                exitCode = ex.HResult;
            }
            return exitCode;
        }

        private async Task<int> InstallRLS()
        {
            _logger.DebugLog(_sender, "InstallRLS", LogType.Verbose);
            // The folder above this executable's folder. Example: for "X\ACSetup\ACSetup.exe" it
            // is "X", and the setup program is "X\ROGLiveServicePackage\ROGLiveServiceSetup.exe".
            string acflPath = Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            string rlsPath = Path.Combine(acflPath, "ROGLiveServicePackage", "ROGLiveServiceSetup.exe");
            _logger.DebugLog(_sender, "Install RLS path: " + rlsPath, LogType.Verbose);

            int exitCode = -1;
            // An unsigned or missing setup program is not run. The result stays -1, and the
            // failure branch below reports it.
            if (IsBRIVERIASignature(rlsPath))
            {
                exitCode = startProcessAndWait(rlsPath, "");
            }

            // Read after the setup so it reflects what the setup wrote.
            string rlsInstalledVersion = GetRLSInstalledVersion();
            _logger.DebugLog(_sender, "rlsInstalledVersion: " + rlsInstalledVersion, LogType.Debug);

            // In test mode this branch is skipped even when the setup returned 0.
            if (exitCode == 0 && !IsErrorReportTest())
            {
                try
                {
                    _logger.DebugLog(_sender, "_packageRLSVersion: " + _packageRLSVersion, LogType.Debug);
                    // Example: package "5.1.0" against an installed "5.0.9" compares as lower, so
                    // the result becomes 20001 and is reported. An empty or malformed version
                    // makes the Version constructor throw; that is logged and the result stays 0.
                    Version newVersion = new Version(_packageRLSVersion);
                    Version currentVersion = new Version(rlsInstalledVersion);
                    if (currentVersion.CompareTo(newVersion) < 0)
                    {
                        exitCode = 20001;
                        await DCRLSInstallFail(exitCode, rlsInstalledVersion, acflPath);
                    }
                }
                catch (Exception ex)
                {
                    _logger.DebugLog(_sender, "RLS Version compare fail Error: " + ex.Message, LogType.Debug);
                }
            }
            else
            {
                // Test mode forces code 20002, so the report path can be exercised even after a
                // successful setup.
                if (IsErrorReportTest())
                {
                    exitCode = 20002;
                }
                // Exit code 3012 is not reported but is still returned, so callers treat it as a
                // failure.
                if (exitCode != 3012)
                {
                    await DCRLSInstallFail(exitCode, rlsInstalledVersion, acflPath);
                }
            }
            _logger.DebugLog(_sender, "InstallRLS end", LogType.Verbose);
            return exitCode;
        }

        private async Task DCRLSInstallFail(int exitCode, string rlsInstalledVersion, string acflPath)
        {
            _logger.DebugLog(_sender, "Install RLS fail exitCode: " + exitCode.ToString(), LogType.Debug);
            // One client per report, disposed when the report ends.
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    // The test setting selects the request key, adds one extra field and chooses
                    // the test endpoint.
                    bool isErrorReportTest = IsErrorReportTest();
                    if (isErrorReportTest)
                    {
                        client.DefaultRequestHeaders.Add("x-functions-key", "<FUNCTIONS_KEY_TEST>");
                    }
                    else
                    {
                        client.DefaultRequestHeaders.Add("x-functions-key", "<FUNCTIONS_KEY>");
                    }
                    _modelName = GetModelName();
                    // One 8-byte key is used for every field passed to EncryptTextToMemory.
                    byte[] Key = Encoding.UTF8.GetBytes("<8BYTES>");

                    // The JSON is assembled by hand. Each value is the hex output of
                    // EncryptTextToMemory, so no value needs quote escaping.
                    var contentSb = new StringBuilder();

                    contentSb.AppendLine("{");
                    // The model name field is left out when GetModelName returned an empty string.
                    if (_modelName != "")
                    {
                        contentSb.AppendLine("\"mn\":\"" + EncryptTextToMemory(_modelName, Key, null) + "\",");
                    }
                    contentSb.AppendLine("\"agent\":\"" + EncryptTextToMemory("AC_Setup", Key, null) + "\",");
                    contentSb.AppendLine("\"apn\":\"" + EncryptTextToMemory("RLS", Key, null) + "\",");
                    // rlsInstalledVersion comes from GetRLSInstalledVersion in InstallRLS, which
                    // puts "0.0.0" in place of a missing value, so this field is included.
                    if (rlsInstalledVersion != "")
                    {
                        contentSb.AppendLine("\"apcv\":\"" + EncryptTextToMemory(rlsInstalledVersion, Key, null) + "\",");
                    }
                    // The target version is left out when the package RLS version was never set.
                    if (_packageRLSVersion != "")
                    {
                        contentSb.AppendLine("\"aptv\":\"" + EncryptTextToMemory(_packageRLSVersion, Key, null) + "\",");
                    }
                    contentSb.AppendLine("\"status\":\"" + EncryptTextToMemory("FailedInstall", Key, null) + "\",");
                    contentSb.AppendLine("\"code\":\"" + EncryptTextToMemory(exitCode.ToString(), Key, null) + "\",");
                    if (isErrorReportTest)
                    {
                        contentSb.AppendLine("\"30dccbec-4289-4269-b8d6-34831d459ab4\":\"" + EncryptTextToMemory("b38bd9b2-fdc8-4393-a2e3-049e2b25c4a0", Key, null) + "\",");
                    }
                    // The last field has no trailing comma, so the JSON stays valid.
                    contentSb.AppendLine("\"request_upload_2\":\"" + EncryptTextToMemory("true", Key, null) + "\"");

                    contentSb.AppendLine("}");

                    _logger.DebugLog(_sender, "StringContent: " + contentSb.ToString(), LogType.Verbose);
                    var content = new StringContent(contentSb.ToString(), Encoding.UTF8, "application/json");
                    // Add header: Content-Type: application/json

                    // Send POST request to the url.
                    HttpResponseMessage httpResponse;
                    if (isErrorReportTest)
                    {
                        httpResponse = await client.PostAsync("https://telemetry-test.example/api/dc/acerrorcount", content);
                    }
                    else
                    {
                        httpResponse = await client.PostAsync("https://telemetry.example/api/dc/acerrorcount", content);
                    }

                    

                    _logger.DebugLog(_sender, "httpResponse.StatusCode: " + httpResponse.StatusCode.ToString(), LogType.Information);
                    // Only a success status goes on to the upload step. Other responses are just
                    // logged.
                    if (httpResponse.IsSuccessStatusCode)
                    {
                        string jsonResponse = await httpResponse.Content.ReadAsStringAsync();
                        _logger.DebugLog(_sender, "Response length: " + (jsonResponse?.Length ?? 0), LogType.Debug);

                        JavaScriptSerializer ser = new JavaScriptSerializer();
                        // Only upload.allow and upload.url are used. If upload is null, the
                        // property access throws and the outer catch logs it.
                        ServerResponse serverResponse = ser.Deserialize<ServerResponse>(jsonResponse);
                        if (serverResponse != null)
                        {
                            if (serverResponse.upload.allow && !string.IsNullOrEmpty(serverResponse.upload.url))
                            {
                                try
                                {
                                    // The same diagnosis folder that LogService writes to.
                                    string sourcePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"BRIVERIA\ARMOURY CRATE Diagnosis\");
                                    string destPath = Path.Combine(sourcePath, "ErrorReport");
                                    if (!Directory.Exists(destPath))
                                    {
                                        Directory.CreateDirectory(destPath);
                                    }
                                    try
                                    {
                                        // File.Copy without overwrite throws if a copy from an
                                        // earlier report is still there. The error is logged and
                                        // the other steps go on.
                                        if (File.Exists(Path.Combine(sourcePath, "ArmouryCrate.ACSetup.txt")))
                                        {
                                            File.Copy(Path.Combine(sourcePath, "ArmouryCrate.ACSetup.txt"), Path.Combine(destPath, "ArmouryCrate.ACSetup.txt"));
                                        }
                                    }
                                    catch(Exception ex2)
                                    {
                                        _logger.DebugLog("ACSetup ErrorReporter ACSetup file", "ex2: " + ex2.Message, LogType.Debug);
                                    }

                                    try
                                    {
                                        if (File.Exists(Path.Combine(sourcePath, "ArmouryCrate.Win32Manager.txt")))
                                        {
                                            File.Copy(Path.Combine(sourcePath, "ArmouryCrate.Win32Manager.txt"), Path.Combine(destPath, "ArmouryCrate.Win32Manager.txt"));
                                        }
                                    }
                                    catch (Exception ex2)
                                    {
                                        _logger.DebugLog("ACSetup ErrorReporter Win32Manager file", "ex2: " + ex2.Message, LogType.Debug);
                                    }

                                    try
                                    {
                                        string acRlsPath = Path.Combine(sourcePath, "ROG Live Service");
                                        if (Directory.Exists(acRlsPath))
                                        {
                                            // The diagnosis copy of the RLS folder is nested under
                                            // ErrorReport to keep it apart from the RLS data copy
                                            // below.
                                            string dest = Path.Combine(destPath, @"ARMOURY CRATE Diagnosis\ROG Live Service");
                                            if (!Directory.Exists(dest))
                                            {
                                                Directory.CreateDirectory(dest);
                                            }
                                            // Recursive copy; files already present in the target
                                            // are skipped without error.
                                            CopyDirectory(acRlsPath, dest, true);
                                        }
                                    }
                                    catch (Exception ex2)
                                    {
                                        _logger.DebugLog("ACSetup ErrorReporter copy ARMOURY CRATE Diagnosis ROG Live Service file", "ex2: " + ex2.Message, LogType.Debug);
                                    }

                                    

                                    try
                                    {
                                        string rlsDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"BRIVERIA\ROG Live Service\");
                                        if (Directory.Exists(rlsDataPath))
                                        {
                                            string dest = Path.Combine(destPath, "ROG Live Service");
                                            if (!Directory.Exists(dest))
                                            {
                                                Directory.CreateDirectory(dest);
                                            }
                                            CopyDirectory(rlsDataPath, dest, true);
                                        }
                                    }
                                    catch (Exception ex2)
                                    {
                                        _logger.DebugLog("ACSetup ErrorReporter copy BRIVERIA ROG Live Service file", "ex2: " + ex2.Message, LogType.Debug);
                                    }
                                    
                                    try
                                    {
                                        // Crash dumps are moved, not copied, so they are removed
                                        // from CrashDumps after this report.
                                        CopyAndRemoveDumpFiles(Path.Combine(sourcePath, "CrashDumps"), destPath);
                                    }
                                    catch (Exception ex2)
                                    {
                                        _logger.DebugLog("ACSetup ErrorReporter CopyAndRemoveDumpFiles", "ex2: " + ex2.Message, LogType.Debug);
                                    }
                                }
                                catch (Exception ex2)
                                {
                                    _logger.DebugLog("ACSetup ErrorReporter copy file", "ex2: " + ex2.Message, LogType.Debug);
                                }
                                var ErrorReporterPath = Path.Combine(acflPath, "ErrorReporter", @"ErrorReporter.exe");
                                // The reporter runs only if its signature passes.
                                if (IsBRIVERIASignature(ErrorReporterPath))
                                {
                                    var CLSID_ACCrashDC = "{800400DA-EB94-4DC7-84C7-303BED0DFE7F}";
                                    var RLS_PUBLIC_KEY = "0602000000A40000525341310004000001000100D97335983B9C6FFE8B1E4E2899CA19812CBCB0B8B213A29AE928C90C73BCF9B943396AB1F8C4A8E83AE7DD3E0EFDAF936A1D8E16D50532437DE1286C7399A3A6A5F136B5BEC3790A04DE2641DDE2C7EEAB17D97C4561EAE7D2F3CA44B40765D500EE69F0A2A1DFDFD2CF5395FC05828A015E646FDB5A9DC520F7DD022FA97FBB";

                                    // The upload URL is AES-encrypted, and the AES key is
                                    // RSA-encrypted with the embedded public key. Only the holder
                                    // of the matching private key can recover it.
                                    using (var rsa = new RSACryptoServiceProvider())
                                    {
                                        try
                                        {
                                            // Set the public key
                                            rsa.ImportCspBlob(StringToByteArray(RLS_PUBLIC_KEY));
                                            // Aes.Create makes a fresh random key and IV for each
                                            // report.
                                            using (var aes = Aes.Create())
                                            {                                               
                                                // Passing false to Encrypt selects PKCS#1 v1.5
                                                // padding instead of OAEP.
                                                var encryptedKey = ByteArrayToString(rsa.Encrypt(aes.Key, false));

                                                // The IV is passed in plain hex next to the wrapped
                                                // key.
                                                var encryptedIV = ByteArrayToString(aes.IV);

                                                // Encrypt the string
                                                var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                                                using (MemoryStream msEncrypt = new MemoryStream())
                                                {
                                                    // Disposing the writer and the CryptoStream writes
                                                    // the final padded block before msEncrypt.ToArray
                                                    // reads the buffer, so this order matters.
                                                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                                                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                                                    {
                                                        swEncrypt.Write(serverResponse.upload.url);
                                                    }
                                                    // MemoryStream.ToArray still works after the
                                                    // CryptoStream has closed the stream.
                                                    var encryptedStr = ByteArrayToString(msEncrypt.ToArray());
                                                    // Four space-separated arguments: CLSID, wrapped
                                                    // key, IV and ciphertext. They contain only hex
                                                    // digits, braces and dashes, so no quoting is
                                                    // needed.
                                                    var reporterExitCode = startProcessAndWait(ErrorReporterPath,
                                                        CLSID_ACCrashDC + " " + encryptedKey + " " + encryptedIV + " " + encryptedStr);
                                                    _logger.DebugLog("ACSetup ErrorReporter", "exitCode: " + reporterExitCode, LogType.Debug);
                                                }
                                            }
                                        }
                                        catch (CryptographicException e)
                                        {
                                            _logger.DebugLog("ACSetup ErrorReporter", "ex: " + e.Message, LogType.Debug);
                                        }
                                        catch (Exception ex2)
                                        {
                                            _logger.DebugLog("ACSetup ErrorReporter", "ex2: " + ex2.Message, LogType.Debug);
                                        }
                                    }
                                }
                                else
                                {
                                    _logger.DebugLog(_sender, "ErrorReporter.exe signature check fail", LogType.Error);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.DebugLog(_sender, "Error:" + ex.Message, LogType.Error);
                }
            }
        }


        /// <summary>
        /// Encrypts with DES in ECB mode and no padding, after padding the UTF-8 bytes with zeros
        /// itself, and returns uppercase hex. The IV argument is unused because ECB takes no IV. On
        /// a CryptographicException it returns null, which becomes an empty value when
        /// concatenated.
        /// </summary>
        public static string EncryptTextToMemory(string Data, byte[] Key, byte[] IV)
        {
            try
            {
                // Create a MemoryStream.
                MemoryStream mStream = new MemoryStream();

                // Create a new DES object.
                DESCryptoServiceProvider DES = new DESCryptoServiceProvider();

                // Set the Key property.
                DES.Key = Key;

                // Set ECB mode
                DES.Mode = CipherMode.ECB;

                // Set no padding
                DES.Padding = PaddingMode.None;

                // Create a CryptoStream using the MemoryStream.
                CryptoStream cStream = new CryptoStream(mStream,
                    DES.CreateEncryptor(),
                    CryptoStreamMode.Write);

                // Convert the passed string to a byte array.
                byte[] toEncrypt = Encoding.UTF8.GetBytes(Data);




                // Pads to the next multiple of 8 and always adds at least one byte. Example: "RLS"
                // is 3 bytes and becomes 8; "AC_Setup" is already 8 bytes and becomes 16, gaining
                // a full block of zeros.
                Array.Resize(ref toEncrypt, toEncrypt.Length + (8 - toEncrypt.Length % 8));


                // Write the byte array to the crypto stream and flush it.
                cStream.Write(toEncrypt, 0, toEncrypt.Length);
                // With PaddingMode.None the final block must be a whole 8-byte block, which the
                // resize above guarantees.
                cStream.FlushFinalBlock();

                // Get an array of bytes from the 
                // MemoryStream that holds the 
                // encrypted data.
                byte[] ret = mStream.ToArray();

                // Close the streams.
                cStream.Close();
                // Both streams are closed only after ToArray has captured the ciphertext.
                mStream.Close();

                // Return the encrypted buffer.
                return (BitConverter.ToString(ret).Replace("-", ""));
            }
            catch (CryptographicException e)
            {
                // Written to the console because this static method has no logger.
                Console.WriteLine("A Cryptographic error occurred: {0}", e.Message);
                return null;
            }
        }

        private string GetRLSInstalledVersion()
        {
            _logger.DebugLog(_sender, "GetRLSInstalledVersion", LogType.Verbose);
            string rlsInstalledVersion = "";
            try
            {
                // Registry.GetValue returns null when the key is missing and "" when only the
                // value is missing. A value that is not a string makes the cast throw, which is
                // logged.
                rlsInstalledVersion = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\BRIVERIA\ROG Live Service", "Version", "");
            }
            catch (Exception ex)
            {
                _logger.DebugLog(_sender, "GetRLSInstalledVersion error: " + ex.Message, LogType.Debug);
            }

            if (string.IsNullOrEmpty(rlsInstalledVersion))
            {
                // "0.0.0" always parses as a Version, so a missing install compares lower than any
                // packaged version.
                rlsInstalledVersion = "0.0.0";
            }

            _logger.DebugLog(_sender, "GetRLSInstalledVersion : " + rlsInstalledVersion, LogType.Verbose);
            return rlsInstalledVersion;
        }

        private string GetModelName()
        {
            _logger.DebugLog(_sender, "GetModelName", LogType.Verbose);
            string result = "";
            try
            {
                // Returns "" when the value is missing or the read throws.
                result = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct", "");
            }
            catch (Exception ex)
            {
                _logger.DebugLog(_sender, "GetModelName error: " + ex.Message, LogType.Debug);
            }
            _logger.DebugLog(_sender, "GetModelName : " + result, LogType.Verbose);
            return result;
        }

        private async Task LogFirewallStatus()
        {
            _logger.DebugLog(_sender, "LogFirewallStatus", LogType.Verbose);
            try
            {
                #region Logger show firwall status
                // Lists the loopback exemptions; the output is only logged.
                var startInfo = new ProcessStartInfo
                {
                    FileName = @"C:\Windows\System32\CheckNetisolation.exe",
                    Arguments = "loopbackexempt -s",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using (var firewallProcess = Process.Start(startInfo))
                {
                    // The output is read only when the tool exits within 5 s.
                    if (firewallProcess.WaitForExit(5000))
                    {
                        var output = firewallProcess.StandardOutput.ReadToEnd();
                        _logger.DebugLog(_sender, "str: " + output, LogType.Debug);
                        string serviceStatus = "Running";
                        // Polls the firewall service up to 40 times, 50 ms apart, for about 2 s.
                        // It logs the first status that is not Running, or Running if none
                        // differs.
                        for (int i = 0; i < 40; i++)
                        {
                            await Task.Delay(50);
                            // A new controller on each pass reads the current status instead of a
                            // cached one.
                            using (ServiceController service = new ServiceController("mpssvc"))
                            {
                                if (service.Status != ServiceControllerStatus.Running)
                                {
                                    serviceStatus = service.Status.ToString();
                                    break;
                                }
                            }
                        }
                        _logger.DebugLog(_sender, "mpssvc Service status: " + serviceStatus, LogType.Debug);
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                _logger.DebugLog(_sender, "LogFirewallStatus error: " + ex.Message, LogType.Debug);
            }
            _logger.DebugLog(_sender, "LogFirewallStatus end", LogType.Verbose);
        }

        private void DeleteTempFile()
        {
            _logger.DebugLog(_sender, "DeleteTempFile", LogType.Verbose);
            try
            {
                // Clears the folder above the executable's folder. Example: with
                // "X\ACSetup\ACSetup.exe", every subfolder of X except "ACSetup" is deleted, and
                // so is every file directly in X.
                string acflPath = Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                var directories = Directory.GetDirectories(acflPath);
                foreach (var folder in directories)
                {
                    // The name comparison is case-sensitive; a folder named "acsetup" would be
                    // deleted.
                    if (Path.GetFileName(folder) != "ACSetup")
                    {
                        // Each deletion is tried on its own, so one locked folder or file does not
                        // stop the rest.
                        try
                        {
                            _logger.DebugLog(_sender, "Delete " + folder, LogType.Information);
                            Directory.Delete(folder, true);
                        }
                        catch (Exception ex)
                        {
                            _logger.DebugLog(_sender, "Delete temp folder error: " + ex.Message, LogType.Critical);
                        }
                    }
                }
                var files = Directory.GetFiles(acflPath);
                foreach (var file in files)
                {
                    try
                    {
                        _logger.DebugLog(_sender, "Delete " + file, LogType.Information);
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        _logger.DebugLog(_sender, "Delete temp file error: " + ex.Message, LogType.Critical);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.DebugLog(_sender, "Delete temp file error: " + ex.Message, LogType.Critical);
            }
            _logger.DebugLog(_sender, "DeleteTempFile end", LogType.Verbose);
        }


        /// <summary>
        ///   install functionality by Command
        /// </summary>
        private async void LocalInstallByCommand()
        {
            _logger.DebugLog(_sender, "LocalInstallByCommand", LogType.Verbose);
            try
            {
                XmlDocument doc = new XmlDocument();
                // BaseDirectory ends with a separator, so the first GetParent only strips it and
                // the second gives the folder above the executable's folder. Example: "X\ACSetup\"
                // gives "X\ACSetup" and then "X".
                doc.Load(Directory.GetParent(Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).FullName).FullName + "/ExternalServiceVersionList.xml");
                XmlElement xe;
                // The entry is chosen by OS architecture. ServiceUpdate instead tries the x64
                // entry first and falls back to Arm64.
                if (RuntimeInformation.OSArchitecture == Architecture.Arm64)
                {
                    xe = (XmlElement)doc.SelectSingleNode("/ServiceList/Service[@Name='ROG Live Service_Arm64']");
                }
                else
                {
                    xe = (XmlElement)doc.SelectSingleNode("/ServiceList/Service[@Name='ROG Live Service']");
                }
                // If the entry is missing, xe is null and this line throws. The catch logs it, no
                // install starts, and the process keeps running.
                _packageRLSVersion = xe.GetAttribute("Version");
                _logger.DebugLog(_sender, "packageRLSVersion: " + _packageRLSVersion, LogType.Verbose);
                await Task.Run(() => { return FeatureSetInstall(); });
            }
            catch (Exception ex)
            {
                _logger.DebugLog(_sender, "LocalInstallByCommand error: " + ex.Message, LogType.Critical);
            }
            _logger.DebugLog(_sender, "LocalInstallByCommand end", LogType.Verbose);
        }

        private bool IsBRIVERIASignature(string filename)
        {
            try
            {
                // Checks the Authenticode chain first and then the signer's identity; both must
                // pass.
                if (!IsAuthenticodeSignatureValid(filename))
                {
                    _logger.DebugLog(_sender, "Authenticode verification failed: " + filename, LogType.Critical);
                    return false;
                }
                // For a signed file, this constructor reads the signer certificate embedded in the
                // file.
                var cert = new X509Certificate2(filename);
                // The signer's subject must contain CN= followed by one of the two name forms in
                // the pattern, ignoring case.
                var isBRIVERIA = Regex.IsMatch(cert.Subject, @"CN=(ObroDor Computer Inc.|OBRODOR COMPUTER INCORPORATION)", RegexOptions.IgnoreCase);
                _logger.DebugLog(_sender, "Briveria Signature Status :" + isBRIVERIA, LogType.Debug);
                return isBRIVERIA;
            }
            catch (Exception ex)
            {
                _logger.DebugLog(_sender, "IsBRIVERIASignature Failed :" + ex.Message, LogType.Critical);
            }

            // Any exception, such as a missing or unsigned file, makes the check fail.
            return false;
        }

        /// <summary>
        /// WinVerifyTrust returns 0 when the file's signature is trusted.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [In] ref Guid pgActionID, IntPtr pWVTData);

        private static bool IsAuthenticodeSignatureValid(string filename)
        {
            // Builds WINTRUST_FILE_INFO and WINTRUST_DATA in unmanaged memory for WinVerifyTrust
            int p = IntPtr.Size;
            // WINTRUST_FILE_INFO holds four pointer-sized fields: 16 bytes on 32-bit and 32 on
            // 64-bit.
            int fileInfoSize = 4 * p;
            // Offset of the union pointer, rounded up to pointer alignment. 64-bit: (24 + 12 + 7)
            // / 8 * 8 = 40. 32-bit: (12 + 12 + 3) / 4 * 4 = 24.
            int unionOffset = (3 * p + 12 + p - 1) / p * p;
            // Rounded the same way after the union pointer and a 4-byte field. 64-bit: (40 + 8 + 4
            // + 7) / 8 * 8 = 56. 32-bit: (24 + 4 + 4 + 3) / 4 * 4 = 32.
            int stateOffset = (unionOffset + p + 4 + p - 1) / p * p;
            // Three more pointer-sized fields and 8 bytes of DWORDs. 64-bit: 56 + 24 + 8 = 88.
            // 32-bit: 32 + 12 + 8 = 52.
            int dataSize = stateOffset + 3 * p + 8;
            IntPtr path = Marshal.StringToHGlobalUni(filename);
            IntPtr fileInfo = Marshal.AllocHGlobal(fileInfoSize);
            IntPtr data = Marshal.AllocHGlobal(dataSize);
            try
            {
                // Both blocks are zeroed first, so every field not written below is null or zero.
                Marshal.Copy(new byte[fileInfoSize], 0, fileInfo, fileInfoSize);
                // Each structure starts with its own size.
                Marshal.WriteInt32(fileInfo, 0, fileInfoSize);
                // The file path pointer follows the size field, padded to pointer alignment.
                Marshal.WriteIntPtr(fileInfo, p, path);
                Marshal.Copy(new byte[dataSize], 0, data, dataSize);
                Marshal.WriteInt32(data, 0, dataSize);
                // Offset 3 * p comes after the size and two pointers: 24 on 64-bit and 12 on
                // 32-bit. The union choice sits 8 bytes further on.
                Marshal.WriteInt32(data, 3 * p, 2);      // WTD_UI_NONE
                Marshal.WriteInt32(data, 3 * p + 8, 1);  // WTD_CHOICE_FILE
                // The union slot points to the file info block built above.
                Marshal.WriteIntPtr(data, unionOffset, fileInfo);
                Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
                // Only a result of 0 counts as valid; every error code gives false.
                return WinVerifyTrust(new IntPtr(-1), ref action, data) == 0;
            }
            finally
            {
                // Frees all three unmanaged blocks whether or not verification threw.
                Marshal.FreeHGlobal(data);
                Marshal.FreeHGlobal(fileInfo);
                Marshal.FreeHGlobal(path);
            }
        }

        /// <summary>
        ///   send install progress to the app
        /// </summary>
        public async Task UpdateInstallRLSMaxProgress(int progress)
        {
            _logger.DebugLog(_sender, "UpdateInstallRLSMaxProgress progress: " + progress, LogType.Verbose);
            GamingCenter.SDK.BriveriaValueSet progressValue = new GamingCenter.SDK.BriveriaValueSet();
            // Step is always 5 and Name is fixed. Example: progress 0 sends "Preparing the
            // installation"; progress 5 sends "Installing".
            if(progress == 0)
            {
                progressValue.Set("Progress", progress);
                progressValue.Set("Step", 5);
                progressValue.Set("Status", "Preparing the installation");
                progressValue.Set("Name", "ROG Live Service");
            }
            else
            {
                progressValue.Set("Progress", progress);
                progressValue.Set("Step", 5);
                progressValue.Set("Status", "Installing");
                progressValue.Set("Name", "ROG Live Service");
            }
            // Progress is sent and logged only while an app connection exists. In command mode
            // nothing is sent.
            if (_UWPSocket != null)
            {
                await _UWPSocket.SendAsync(progressValue.Serialize());
                _logger.DebugLog(_sender, "install progress Status: " + progressValue.Get<string>("Status") + " Name: " + progressValue.Get<string>("Name") + " Progress: "
                    + progressValue.Get<int>("Progress"), LogType.Debug);
            }
            _logger.DebugLog(_sender, "UpdateInstallRLSMaxProgress end", LogType.Verbose);
        }

        private void InstallASIO3(bool isLocalUpdate = false)
        {
            // The native check decides. When no ASIO driver is needed, nothing is installed and
            // _rlsStatus is left unchanged.
            if (needASIO())
            {
                _rlsStatus = "Installing";
                _logger.DebugLog(_sender, "need ASIO", LogType.Verbose);
                try
                {
                    // The folder above the executable's folder. Local updates look in its ASIO3
                    // subfolder, where ServiceUpdate extracts ASIO3.zip.
                    var parentDirectory = Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                    string asio3Path = parentDirectory;
                    if (isLocalUpdate)
                    {
                        asio3Path = Path.Combine(parentDirectory, "ASIO3");
                    }
                    var dirs = new List<string>(Directory.EnumerateDirectories(asio3Path));
                    foreach (var dir in dirs)
                    {
                        _logger.DebugLog(_sender, "dir: " + dir, LogType.Verbose);
                        // The match is on the whole path in upper case. In local-update mode the
                        // parent path already contains "ASIO3", so the first subfolder found
                        // matches whatever its name.
                        if (dir.ToUpper().Contains("ASIO3"))
                        {
                            _logger.DebugLog(_sender, "Install ASIO", LogType.Debug);
                            if (IsBRIVERIASignature(Path.Combine(dir, "InstDrv.exe")))
                            {
                                // The installer's exit code is ignored; the next steps run
                                // regardless.
                                startProcessAndWait(Path.Combine(dir, "InstDrv.exe"), "-i");
                            }                                                      
                            // The search stops at the first match, whether or not the installer
                            // ran.
                            break;
                        }
                    }
                    _logger.DebugLog(_sender, "Install ASIO finish", LogType.Debug);
                }
                catch (Exception ex)
                {
                    _logger.DebugLog(_sender, "Install ASIO Exception: " + ex.Message, LogType.Debug);
                }
            }
        }

        /// <summary>
        ///   local update
        /// </summary>
        private async Task LocalUpdate()
        {
            _logger.DebugLog(_sender, "LocalUpdate", LogType.Verbose);
            try
            {
                // ServiceUpdate runs on the thread pool. Exceptions it throws are logged here.
                await Task.Run(() => { return ServiceUpdate(); });
            }
            catch (Exception ex)
            {
                _logger.DebugLog(_sender, "LocalUpdate error: " + ex.Message, LogType.Critical);
            }
            _logger.DebugLog(_sender, "LocalUpdate end", LogType.Verbose);
        }

        /// <summary>
        ///   Service Update
        /// </summary>
        private async Task ServiceUpdate()
        {
            _logger.DebugLog(_sender, "ServiceUpdate", LogType.Verbose);
            // An empty string when the app package is not found; it is still sent as Version.
            _version = GetInstalledPackageVersion(UWPPfn);
            // Marks an operation as running, so RLS progress packets are passed on and
            // FeatureSetInstall requests get the reply Installing.
            _isInstallFinish = false;
            var acflPath = Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

            try
            {
                var destFolder = Path.Combine(acflPath, "ASIO3");
                // Copies ASIO3.zip from the package's OnePackage folder. If the copy fails, the
                // extraction below throws and the catch logs it.
                CopyFile(acflPath, "ASIO3.zip");
                if (Directory.Exists(destFolder))
                {
                    // The old folder is deleted because ExtractToDirectory throws when a file it
                    // would create already exists.
                    Directory.Delete(destFolder, true);
                }
                System.IO.Compression.ZipFile.ExtractToDirectory(Path.Combine(acflPath, "ASIO3.zip"), destFolder);
            }
            catch (Exception ex)
            {
                _logger.DebugLog(_sender, "CopyAsIOFile fail: " + ex.Message, LogType.Error);
            }

            // Runs even when extraction failed; InstallASIO3 catches a missing folder.
            InstallASIO3(true);

            try
            {
                // Throws when the app package cannot be found. The outer catch then skips the RLS
                // update and goes on to connect.
                var onePackageDir = Path.Combine(GetInstalledPackagePathByPfn(UWPPfn), "OnePackage");
                var doc = new XmlDocument();
                doc.Load(Path.Combine(onePackageDir, "ExternalServiceVersionList.xml"));
                XmlElement xe = null;
                try
                {
                    _logger.DebugLog(_sender, "Get ROG Live Service version", LogType.Verbose);
                    // Tries the x64 entry first and falls back to the Arm64 entry, whatever the OS
                    // architecture.
                    xe = (XmlElement)doc.SelectSingleNode("/ServiceList/Service[@Name='ROG Live Service']");
                    if (xe == null)
                    {
                        _logger.DebugLog(_sender, "Get ROG Live Service_Arm64 version", LogType.Verbose);
                        xe = (XmlElement)doc.SelectSingleNode("/ServiceList/Service[@Name='ROG Live Service_Arm64']");
                    }
                }
                catch
                {
                    _logger.DebugLog(_sender, "Get ROG Live Service version fail", LogType.Verbose);
                }
                
                if (xe != null)
                {
                    _packageRLSVersion = xe.GetAttribute("Version");
                }
                else
                {
                    _packageRLSVersion = "";
                }
                _logger.DebugLog(_sender, "_packageRLSVersion: " + _packageRLSVersion, LogType.Verbose);
                // An empty version makes the constructor throw, which skips the update and goes on
                // to the connect step.
                Version newVersion = new Version(_packageRLSVersion);
                Version currentVersion = new Version(GetRLSInstalledVersion());
                // Updates only when the packaged version is newer. Example: "5.2.1" over an
                // installed "5.2.0" updates; equal versions skip.
                if (_packageRLSVersion != null && newVersion.CompareTo(currentVersion) > 0)
                {
                    try
                    {
                        _rlsStatus = "Installing";
                        await UpdateInstallRLSMaxProgress(0);
                        var rlsCopyPath = Path.Combine(acflPath, "ROGLiveServicePackage");
                        CopyFile(acflPath, "ROG Live Service.zip");
                        if (Directory.Exists(rlsCopyPath))
                        {
                            // The old setup folder is removed so extraction does not fail on
                            // existing files.
                            Directory.Delete(rlsCopyPath, true);
                        }
                        System.IO.Compression.ZipFile.ExtractToDirectory(Path.Combine(acflPath, "ROG Live Service.zip"), rlsCopyPath);
                        await UpdateInstallRLSMaxProgress(5);
                    }
                    catch (Exception ex)
                    {
                        _logger.DebugLog(_sender, "CopyAsIOFile fail: " + ex.Message, LogType.Error);
                    }
                    // Runs even if copying or extracting failed. A setup program missing after
                    // that fails the signature check and gives -1.
                    int exitCode = await InstallRLS();

                    if (exitCode != 0)
                    {
                        _isInstallFinish = true;
                        _rlsStatus = "Error";
                        _errorCode = exitCode;
                        // In app mode the exit code goes to the app as ErrorCode, and _errorCode
                        // keeps it for GetUpdateStatus.
                        ReturnResult2UWP("LocalUpdate", "Fail", exitCode);
                        return;
                    }
                }
                else
                {
                    _logger.DebugLog(_sender, "_packageRLSVersion is null or newVersion.CompareTo(currentVersion) <= 0", LogType.Error);
                }
            }
            catch (Exception ex)
            {
                _logger.DebugLog(_sender, "Check RLS fail: " + ex.Message, LogType.Error);
            }


            // Reconnects only when no RLS connection is open, starting with a fresh retry count.
            if (!_isRLSConnected)
            {
                _retryCount = 0;
                _isRLSConnected = await Connect2RLS();
                if (!_isRLSConnected)
                {
                    _isInstallFinish = true;
                    _rlsStatus = "Error";
                    _errorCode = 501;
                    ReturnResult2UWP("LocalUpdate", "Fail", 501);
                    return;
                }
            }
            // The reply, which may be Installing or an update count, is handled in
            // ProcessRLSStreamPacket, which may then send LocalUpdate.
            if (!await WriteCommand2RLS("NeedLocalUpdate"))
            {
                _logger.DebugLog(_sender, "NeedLocalUpdate fail", LogType.Verbose);
                _isInstallFinish = true;
                _rlsStatus = "Error";
                _errorCode = 501;
                return;
            }
            _logger.DebugLog(_sender, "NeedLocalUpdate success", LogType.Verbose);
            _rlsStatus = "Installing";
            _logger.DebugLog(_sender, "ServiceUpdate end", LogType.Verbose);
        }

        /// <summary>
        /// Get the installed package path for a pfn.
        /// </summary>
        /// <param name="pfn">The pfn of an app package.</param>
        /// <returns>The path to which the package is installed.</returns>
        public string GetInstalledPackagePathByPfn(string pfn)
        {
            string installedLocation = string.Empty;

            // Lists all the packages by current user.
            PackageManager pm = new PackageManager();
            // Sorts ascending by PackageVersionComparer and takes the last entry, so the highest
            // installed version wins.
            var pkg = pm.FindPackagesForUser(_sid, pfn).OrderBy(p => p.Id.Version, new PackageVersionComparer()).LastOrDefault();
            if (pkg == null)
            {
                _logger?.DebugLog(_sender, pfn + " is not found for current user", LogType.Warning);
                // If the package is not installed in the current user environment, then lists all the available packages by any users.
                pkg = pm.FindPackages(pfn).OrderBy(p => p.Id.Version, new PackageVersionComparer()).LastOrDefault();
                if (pkg == null)
                {
                    _logger?.DebugLog(_sender, pfn + " is not found for all users", LogType.Warning);
                }
                else
                {
                    installedLocation = pkg.InstalledLocation.Path;
                }
            }
            else
            {
                installedLocation = pkg.InstalledLocation.Path;
            }

            _logger?.DebugLog(_sender, pfn + "'s installed location is " + installedLocation, LogType.Information);
            // When no package was found the path is empty, and GetRealPath throws
            // FileNotFoundException, so callers get an exception instead of an empty path.
            installedLocation = GetRealPath(installedLocation);
            _logger?.DebugLog(_sender, "GetRealPath: " + installedLocation, LogType.Information);
            return installedLocation;
        }

        public class PackageVersionComparer : IComparer<PackageVersion>
        {
            public int Compare(PackageVersion x, PackageVersion y)
            {
                if (x.Major != y.Major)
                {
                    return x.Major.CompareTo(y.Major);
                }
                else if (x.Minor != y.Minor)
                {
                    return x.Minor.CompareTo(y.Minor);
                }
                else if (x.Build != y.Build)
                {
                    return x.Build.CompareTo(y.Build);
                }
                else
                {
                    return x.Revision.CompareTo(y.Revision);
                }
            }
        }

        /// <summary>
        /// Get the installed package version for a pfn.
        /// </summary>
        /// <param name="pfn">The pfn of an app package.</param>
        /// <returns>The version info to which the package is installed.</returns>
        public string GetInstalledPackageVersion(string pfn)
        {
            string version = string.Empty;

            // Lists all the packages by current user.
            PackageManager pm = new PackageManager();
            var pkg = pm.FindPackagesForUser(_sid, pfn).OrderBy(p => p.Id.Version, new PackageVersionComparer()).LastOrDefault();
            if (pkg == null)
            {
                _logger?.DebugLog(_sender, pfn + " is not found for current user", LogType.Warning);
                // If the package is not installed in the current user environment, then lists all the available packages by any users.
                pkg = pm.FindPackages(pfn).OrderBy(p => p.Id.Version, new PackageVersionComparer()).LastOrDefault();
                if (pkg == null)
                {
                    _logger?.DebugLog(_sender, pfn + " is not found for all users", LogType.Warning);
                }
                else
                {
                    version = $"{pkg.Id.Version.Major}.{pkg.Id.Version.Minor}.{pkg.Id.Version.Build}.{pkg.Id.Version.Revision}";
                }
            }
            else
            {
                version = $"{pkg.Id.Version.Major}.{pkg.Id.Version.Minor}.{pkg.Id.Version.Build}.{pkg.Id.Version.Revision}";
            }

            _logger?.DebugLog(_sender, pfn + "'s installed version is " + version, LogType.Information);
            return version;
        }

        private string CopyFile(string acflPath, string FileName)
        {
            string destPath = string.Empty;
            _logger.DebugLog(_sender, "CopyFile Begin", LogType.Verbose);
            try
            {
                string path = Path.Combine(GetInstalledPackagePathByPfn(UWPPfn), "OnePackage");
                if (Directory.Exists(path))
                {
                    // FileName is used as a search pattern, and the first match is taken.
                    var files = Directory.GetFiles(path, FileName);
                    if (files.Length != 0)
                    {
                        var sourcePath = files.First();
                        var copyPath = Path.Combine(acflPath, Path.GetFileName(sourcePath));
                        if (File.Exists(sourcePath))
                        {
                            // SafeCopy overwrites any earlier copy in acflPath.
                            SafeCopy(sourcePath, copyPath);
                            destPath = copyPath;
                            _logger.DebugLog(_sender, "CopyFile destPath:" + destPath, LogType.Verbose);
                        }
                    }
                }
                else
                {
                    // Only a missing OnePackage folder is logged as an error. A missing file just
                    // returns an empty string.
                    _logger.DebugLog(_sender, "File not found", LogType.Error);
                }
            }
            catch (Exception ex)
            {
                _logger.DebugLog(_sender, "CopyFile exception:" + ex.Message, LogType.Verbose);
            }

            _logger.DebugLog(_sender, "CopyFile End", LogType.Verbose);
            return destPath;
        }

        private bool IsErrorReportTest()
        {
            _logger.DebugLog(_sender, "IsErrorReportTest start", LogType.Verbose);

            try
            {
                // Read from the registry on every call. Only the exact text "ErrorReportTest" in
                // the ErrorReport value turns on test mode.
                var regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\ARMOURY CRATE Diagnosis");
                if (regKey != null)
                {
                    var value = regKey.GetValue("ErrorReport");
                    // A value that is not a string makes the cast throw, which is logged and gives
                    // false.
                    if ("ErrorReportTest" == (string)value)
                    {
                        _logger.DebugLog(_sender, "Error Report Test", LogType.Verbose);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.DebugLog(_sender, "get ErrorReportTest fail message: " + ex.Message, LogType.Verbose);
            }
            _logger.DebugLog(_sender, "IsErrorReportTest end", LogType.Verbose);
            return false;
        }

        private static void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
        {
            // Get information about the source directory
            var dir = new DirectoryInfo(sourceDir);

            // Check if the source directory exists
            if (!dir.Exists)
                throw new DirectoryNotFoundException("Source directory not found: " + dir.FullName);

            // Cache directories before we start copying
            DirectoryInfo[] dirs = dir.GetDirectories();

            // Create the destination directory
            Directory.CreateDirectory(destinationDir);

            // Get the files in the source directory and copy to the destination directory
            foreach (FileInfo file in dir.GetFiles())
            {
                // Files are copied without overwrite. A file already in the target, or one that
                // cannot be read, is skipped silently.
                string targetFilePath = Path.Combine(destinationDir, file.Name);
                try
                {
                    file.CopyTo(targetFilePath);
                }
                catch(Exception)
                {
                }
            }


            // If recursive and copying subdirectories, recursively call this method
            if (recursive)
            {
                // Recurses using the subfolder list captured before the destination was created.
                foreach (DirectoryInfo subDir in dirs)
                {
                    string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                    CopyDirectory(subDir.FullName, newDestinationDir, true);
                }
            }
        }

        public static byte[] StringToByteArray(String hex)
        {
            // Reads two hex digits per byte. Example: "0A1F" gives { 0x0A, 0x1F }. An odd length
            // makes the last Substring throw.
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }

        public static string ByteArrayToString(byte[] ba)
        {
            // Uppercase hex with the dashes removed. Example: { 0x0A, 0x1F } gives "0A1F".
            return BitConverter.ToString(ba).Replace("-", "");
        }

        /// <summary>  
        ///   Writes debug log lines to a file
        /// </summary>  
        private class LogService
        {
            /// <summary>
            ///   Append a line to the log file
            /// </summary>
            /// <param name = "sender" > the sender </param >
            /// <param name = "text" > information </param >
            /// <param name = "type" > type </param >
            public void DebugLog(string sender, string text, LogType type)
            {
                // Opens, appends to and closes the log file on every call, so lines from other
                // processes can interleave between calls.
                try
                {
                    string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"BRIVERIA\ARMOURY CRATE Diagnosis\");
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    using (StreamWriter sw = new StreamWriter(Path.Combine(path, "ArmouryCrate.ACSetup.txt"), true))
                    {
                        // Example line: "[<local time> 1234] ACSetup: Init". The type argument
                        // does not appear in the output, and the time uses the current culture's
                        // format.
                        sw.WriteLine("[" + DateTime.Now.ToString() + " " + Process.GetCurrentProcess().Id + "] " + sender + ": " + text);
                        sw.Flush();
                    }
                }
                catch (Exception ex)
                {
                    // Logging failures go to the console and never reach the caller.
                    Console.WriteLine(ex.Message);
                }
            }
        }

        private bool IsAnotherMsiRunning()
        {
            try
            {
                // Windows Installer holds the named mutex Global\_MSIExecute while an installation
                // runs, so opening it means one is in progress. Exceptions other than the
                // not-found case reach the caller.
                using (Mutex.OpenExisting("Global\\_MSIExecute"))
                {
                    return true;
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                return false;
            }
        }

        private bool WaitForMsiAvailable(int timeout = 300000, int interval = 5000)
        {
            // Polls until Windows Installer is free or the timeout passes. With the defaults,
            // 300000 ms and 5000 ms, that is about 60 checks over 5 minutes. Thread.Sleep blocks
            // the calling thread.
            DateTime start = DateTime.Now;
            while ((DateTime.Now - start).TotalMilliseconds < timeout)
            {
                if (!IsAnotherMsiRunning())
                {
                    return true;
                }

                Thread.Sleep(interval);
            }
            return false;
        }

        public void CopyAndRemoveDumpFiles(string sourceDir, string destDir)
        {
            // Throws for blank paths or a missing source. DCRLSInstallFail catches this.
            if (string.IsNullOrWhiteSpace(sourceDir) || string.IsNullOrWhiteSpace(destDir))
            {
                throw new ArgumentException("Source and destination paths cannot be null or empty.");
            }
            if (!Directory.Exists(sourceDir))
            {
                throw new DirectoryNotFoundException("Source directory not found: " + sourceDir);
            }
            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            // Copy and remove .dump and .dmp files

            var files = Directory.GetFiles(sourceDir)
            .Where(f => Path.GetFileName(f).StartsWith("ROGLiveServiceSetup.exe", StringComparison.OrdinalIgnoreCase) &&
            (Path.GetExtension(f).Equals(".dump", StringComparison.OrdinalIgnoreCase) ||
            Path.GetExtension(f).Equals(".dmp", StringComparison.OrdinalIgnoreCase)));
            // Only files whose names start with "ROGLiveServiceSetup.exe" and end in .dump or .dmp
            // are moved. Example: "ROGLiveServiceSetup.exe.4321.dmp" matches; "Other.dmp" does
            // not.
            foreach (var file in files)
            {
                try
                {
                    string fileName = Path.GetFileName(file);
                    string destFile = Path.Combine(destDir, fileName);

                    // Copies with overwrite, then deletes the source. If the copy throws, the
                    // source is kept and the error logged.
                    File.Copy(file, destFile, true);  // Copy file
                    File.Delete(file);                // Delete original file

                    _logger.DebugLog(_sender, "Moved dump file: " + fileName, LogType.Verbose);
                }
                catch (Exception ex)
                {
                    _logger.DebugLog(_sender, "Failed to move " + file + ": " + ex.Message, LogType.Verbose);
                }
            }
        }

        /// <summary>
        /// The returned SafeFileHandle is released by the using block in GetRealPath.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile
        (
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile
        );

        /// <summary>
        /// Returns the number of characters written, or 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern uint GetFinalPathNameByHandle
        (
            SafeFileHandle hFile,
            [Out] StringBuilder lpszFilePath,
            uint cchFilePath,
            uint dwFlags
        );

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessMitigationPolicy(
            ProcessMitigationPolicy mitigationPolicy,
            ref PROCESS_MITIGATION_REDIRECTION_TRUST_POLICY lpBuffer,
            UIntPtr dwLength);

        /// <summary>
        /// Value of the redirection trust policy passed to SetProcessMitigationPolicy.
        /// </summary>
        public enum ProcessMitigationPolicy
        {
            ProcessRedirectionTrustPolicy = 14
        }

        /// <summary>
        /// A single 32-bit flags field, so Marshal.SizeOf gives 4.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_MITIGATION_REDIRECTION_TRUST_POLICY
        {
            public uint Flags;

            public bool EnforceRedirectionTrust
            {
                get { return (Flags & 0x1) != 0; }
                // Bit 0. Example: Flags 0 becomes 1 when set; Flags 3 becomes 2 when cleared.
                set { Flags = value ? Flags | 0x1 : Flags & ~0x1u; }
            }

            public bool AuditRedirectionTrust
            {
                get { return (Flags & 0x2) != 0; }
                // Bit 1; setting it leaves bit 0 unchanged.
                set { Flags = value ? Flags | 0x2 : Flags & ~0x2u; }
            }
        }

        public static string GetRealPath(string path)
        {
            // A path that exists neither as a folder nor as a file, including an empty string,
            // throws FileNotFoundException.
            if (!Directory.Exists(path) && !File.Exists(path)) { throw new FileNotFoundException("File Not Found", path); }

            // No access rights are requested, and FILE_FLAG_BACKUP_SEMANTICS lets CreateFile open
            // a folder as well as a file.
            using (var handle = CreateFile(path, 0, FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero))
            {
                if (handle.IsInvalid)
                { throw new Win32Exception(Marshal.GetLastWin32Error()); }

                // GetFinalPathNameByHandle requires at least VISTA or Windows Server 2008
                var pathBuilder = new StringBuilder(1024);

                // VOLUME_NAME_DOS asks for a drive-letter path; a buffer of 1024 characters is
                // used.
                if (GetFinalPathNameByHandle(handle, pathBuilder, (uint)pathBuilder.Capacity, VOLUME_NAME_DOS) == 0)
                { throw new Win32Exception(Marshal.GetLastWin32Error()); }

                var finalPath = pathBuilder.ToString();
                // Removes the "\\?\" prefix. Example: "\\?\C:\Program Files\WindowsApps\App"
                // becomes "C:\Program Files\WindowsApps\App".
                if (finalPath.StartsWith("\\\\?\\"))
                    return finalPath.Substring(4);

                return finalPath;
            }
        }

        public static void SafeCopy(string sourcePath, string destPath, bool overwrite = true)
        {
            // A missing source throws before any folder is created.
            if (!File.Exists(sourcePath))
                throw new FileNotFoundException("File Not Found", sourcePath);

            string destDir = Path.GetDirectoryName(destPath);
            // Creates the destination folder when needed.
            if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                Directory.CreateDirectory(destDir);

            // FileShare.ReadWrite lets the copy read a source that another process has open for
            // writing.
            using (var source = new FileStream(
                sourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite))
            {
                using (var dest = new FileStream(
                    destPath,
                    overwrite ? FileMode.Create : FileMode.CreateNew,
                    FileAccess.Write))
                {
                    source.CopyTo(dest);
                }
            }

            // Resets the copy's attributes to Normal once the streams are closed.
            File.SetAttributes(destPath, FileAttributes.Normal);
        }

        public static bool EnableRedirectionGuard()
        {
            // Turns on enforcement with auditing off. The return value says whether the policy
            // call succeeded.
            var policy = new PROCESS_MITIGATION_REDIRECTION_TRUST_POLICY
            {
                EnforceRedirectionTrust = true
            };
            return SetProcessMitigationPolicy(
                ProcessMitigationPolicy.ProcessRedirectionTrustPolicy,
                ref policy,
                (UIntPtr)Marshal.SizeOf(typeof(PROCESS_MITIGATION_REDIRECTION_TRUST_POLICY)));
        }

        public static void RemoveFileIfExists(string filePath)
        {
            try
            {
                // Blank paths and missing parent folders return at once without touching the disk.
                if (string.IsNullOrWhiteSpace(filePath))
                    return;

                // Check whether its parent folder exists
                string directoryPath = Path.GetDirectoryName(filePath);
                if (string.IsNullOrEmpty(directoryPath) || !Directory.Exists(directoryPath))
                {
                    return;
                }

                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception)
            {
                // Do nothing
            }
        }

        /// <summary>
        /// Matches the upload object in the server's JSON reply. Only allow and url are read, by
        /// DCRLSInstallFail.
        /// </summary>
        private class UploadResponse
        {
            public bool request { get; set; }
            public bool allow { get; set; }
            public string url { get; set; }
        }

        /// <summary>
        /// Root of the JSON reply read by JavaScriptSerializer. success and msg are not used by the
        /// code shown.
        /// </summary>
        private class ServerResponse
        {
            public bool success { get; set; }
            public string msg { get; set; }
            public UploadResponse upload { get; set; }
        }
        #endregion
    }
}
