/*
 * Configures a device over the network through the protocol object from the static imports, and
 * shows its status. It points that object at an IP and port, reads the device program
 * (protocol.prg) into the form, parses the form back into it before writing, and shows board and
 * Torrito status as colored badges. The Set... methods fill controls from protocol.prg and the
 * Parse... methods do the reverse, so each pair must match field for field, with the same byte
 * lengths and number formats. Status bit flags become message lists, and each list becomes a badge
 * where error outranks warning, which outranks OK. Long operations report through the protocol's
 * Progress event, and several handlers reset the progress bar to zero when they finish.
 */
#pragma warning disable CS4014
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static Arduino_COM_Commands.ClsEspProtocol;
using Microsoft.Win32;
using static Arduino_COM_Commands.ClsApplication;

namespace Arduino_COM_Commands;

/// <summary>
///     Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Shared badge colors: green for OK, orange for warning, red for error, grey for idle. Every
    /// badge and the Torrito tile pick from these four, so changing one recolors all badges in that
    /// state.
    /// </summary>
    private static readonly Brush BrushOk = new SolidColorBrush(Color.FromRgb(46, 125, 50));
    private static readonly Brush BrushWarning = new SolidColorBrush(Color.FromRgb(239, 108, 0));
    private static readonly Brush BrushError = new SolidColorBrush(Color.FromRgb(198, 40, 40));
    private static readonly Brush BrushIdle = new SolidColorBrush(Color.FromRgb(97, 97, 97));
    /// <summary>
    /// Holds the loaded logo image between the load handler and the threshold slider, so the slider
    /// always re-renders the last file loaded.
    /// </summary>
    private readonly LogoRleConverter logo = new();

    /// <summary>
    /// deviceFound is optional; when given, Window_Loaded copies its address and port into the
    /// connection fields before the connection is set up.
    /// </summary>
    public MainWindow(UdpDiscoveryResponse? deviceFound = null)
    {
        InitializeComponent();

        currentDevice = deviceFound; // Device già trovato in finestra di ricerca
    }

    /// <summary>
    /// Rows for the parameter grid, rebuilt from scratch by LoadListParam each time the parameter
    /// array may have changed.
    /// </summary>
    public List<ClsGridParam> ListParam { get; set; } = [];
    private UdpDiscoveryResponse? currentDevice = null;

    /// <summary>
    /// The order matters: the connection fields are filled from currentDevice before
    /// SetDeviceConnection reads them, and LoadListParam shows whatever protocol.prg holds at load
    /// time, before any read from the board.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Every time this handler runs it adds another Progress subscription, so the window
        // expects to be loaded once.
        protocol.Progress += protocol_Progress;

        if (currentDevice != null)
        {
            TxtCnnIp.Text = currentDevice.SenderIP.ToString();
            TxtCnnPort.Text = $"{currentDevice.ParsedData.Port}";
        }

        GridDebug.Visibility = Visibility.Collapsed;
        LoadListParam();
        SetDeviceConnection();
        ResetBoardStatusDisplay();
    }

    /// <summary>
    /// Reads the port from the connection field. Empty, non-numeric or out-of-range text (for
    /// example "abc" or "70000") makes Convert.ToUInt16 throw, and the port falls back to 7000. The
    /// IP text is passed on unchecked.
    /// </summary>
    private void SetDeviceConnection()
    {
        var actualPort = (ushort)7000;

        try
        {
            actualPort = Convert.ToUInt16(TxtCnnPort.Text);
        }
        catch (Exception)
        {
            actualPort = 7000;
        }

        protocol.SetIpConnection(TxtCnnIp.Text, actualPort);
    }

    /// <summary>
    /// Runs when either connection field loses focus, so edits take effect without a separate apply
    /// button.
    /// </summary>
    private void TxtCnn_LostFocus(object sender, RoutedEventArgs e)
    {
        SetDeviceConnection();
    }

    /// <summary>
    /// The cast assumes the protocol always raises Progress with ProgressArgs; any other EventArgs
    /// type would throw InvalidCastException here.
    /// </summary>
    private void protocol_Progress(object? sender, EventArgs e)
    {
        var args = (ProgressArgs)e;

        // Invoke runs the assignment on the UI thread whatever thread raised the event, since WPF
        // controls may only be touched from their own thread.
        Application.Current.Dispatcher.Invoke(() => { ProgressBar.Value = args.Percentage; });
    }

    /// <summary>
    /// Returns every board and status-tab widget to its "not read yet" text and idle grey. It runs
    /// at load, before any Status info read, so the dashboard never shows leftover values.
    /// </summary>
    private void ResetBoardStatusDisplay()
    {
        LbStatus.Content = "Status";
        TxtStatusTabSummary.Text = "Nessuna diagnostica letta";
        TxtDashboardFirmwareValue.Text = "-";
        TxtDashboardFirmwareLabel.Text = "Versione board";
        TxtDashboardHeapValue.Text = "-";
        TxtDashboardHeapLabel.Text = "Memoria libera";
        TxtDashboardPsramValue.Text = "-";
        TxtDashboardPsramLabel.Text = "Disponibile / totale";
        TxtDashboardJsonValue.Text = "-";
        TxtDashboardJsonLabel.Text = "Parser status";
        TxtDashboardEventsValue.Text = "-";
        TxtDashboardEventsLabel.Text = "Stampati / ricevuti";
        ResetTorritoStatusDisplay();
        ApplyBadge(BdOverallStatus, TxtOverallStatus, "BOARD ?", "Premi Status info per leggere i flag.");
        ApplyBadge(BdHttpStatus, TxtHttpStatus, "HTTP -", "Nessun dato HTTP disponibile.");
        ApplyBadge(BdMachineStatus, TxtMachineStatus, "MACHINE -", "Nessun dato macchina disponibile.");
        ApplyBadge(BdSystemStatus, TxtSystemStatus, "SYSTEM -", "Nessun dato sistema disponibile.");
        ApplyBadge(BdStatusTabOverall, TxtStatusTabOverall, "BOARD ?", "Premi Status info per leggere i flag.");
        ApplyBadge(BdStatusTabHttp, TxtStatusTabHttp, "HTTP -", "Nessun dato HTTP disponibile.");
        ApplyBadge(BdStatusTabMachine, TxtStatusTabMachine, "MACHINE -", "Nessun dato macchina disponibile.");
        ApplyBadge(BdStatusTabSystem, TxtStatusTabSystem, "SYSTEM -", "Nessun dato sistema disponibile.");
        TxtStatusHttpDetails.Text = "Nessun flag HTTP attivo.";
        TxtStatusMachineDetails.Text = "Nessun flag macchina attivo.";
        TxtStatusSystemDetails.Text = "Nessun flag sistema attivo.";
    }

    private void ResetTorritoStatusDisplay()
    {
        BdTorritoStatus.Background = BrushIdle;
        BdTorritoStatus.ToolTip = "Premi Status info per leggere lo stato Torrito.";
        TxtTorritoStatusValue.Text = "-";
        TxtTorritoStatusLabel.Text = "Non letto";
        TxtTorritoProgramIdValue.Text = "-";
        TxtTorritoProgramPhaseValue.Text = "-";
        TxtTorritoChargeIdValue.Text = "-";
        TxtTorritoSyncStateValue.Text = "-";
        TxtTorritoDoorValue.Text = "-";
        TxtTorritoDoorLabel.Text = "Stato porta";
    }

    /// <summary>
    /// When the Torrito status could not be read, the tile turns red and shows the protocol's error
    /// text. Otherwise the color follows the status code: 8 and 9 are errors; 6, 11, 12 and 17 are
    /// warnings; everything else is OK. For example, code 5 shows "IN ESECUZIONE" on green, and
    /// code 6 shows "IN PAUSA" on orange.
    /// </summary>
    private void UpdateTorritoStatusDisplay()
    {
        if (!protocol.TorritoStatusAvailable)
        {
            BdTorritoStatus.Background = BrushError;
            BdTorritoStatus.ToolTip = protocol.TorritoStatusError;
            TxtTorritoStatusValue.Text = "NON DISPONIBILE";
            TxtTorritoStatusLabel.Text = protocol.TorritoStatusError;
            TxtTorritoProgramIdValue.Text = "-";
            TxtTorritoProgramPhaseValue.Text = "-";
            TxtTorritoChargeIdValue.Text = "-";
            TxtTorritoSyncStateValue.Text = "-";
            TxtTorritoDoorValue.Text = "-";
            TxtTorritoDoorLabel.Text = "Stato porta";
            return;
        }

        var status = protocol.mStatus;
        var statusName = GetTorritoStatusName(status.status);
        var isError = status.status is 8 or 9;
        var isWarning = status.status == 6 || status.status is 11 or 12 || status.status == 17;

        BdTorritoStatus.Background = isError ? BrushError : isWarning ? BrushWarning : BrushOk;
        BdTorritoStatus.ToolTip = $"Stato {status.status}: {statusName}";
        TxtTorritoStatusValue.Text = statusName;
        TxtTorritoStatusLabel.Text = $"Codice stato {status.status}";
        TxtTorritoProgramIdValue.Text = status.programId.ToString();
        TxtTorritoProgramPhaseValue.Text = status.programPhase.ToString();
        // An empty or blank charge id is shown as "-" so the field never looks empty.
        TxtTorritoChargeIdValue.Text = string.IsNullOrWhiteSpace(status.pChargeId) ? "-" : status.pChargeId;
        TxtTorritoSyncStateValue.Text = status.syncState.ToString();
        TxtTorritoDoorValue.Text = status.doorOpen ? "APERTA" : "CHIUSA";
        TxtTorritoDoorLabel.Text = status.doorOpen ? "Intervento possibile" : "Porta bloccata / chiusa";
    }

    /// <summary>
    /// Maps status codes 1 to 17 to display names. Any other value, including 0 and negatives,
    /// shows as "SCONOSCIUTO". The color rules in UpdateTorritoStatusDisplay use the same codes, so
    /// the two must change together.
    /// </summary>
    private static string GetTorritoStatusName(int status)
    {
        return status switch
        {
            1 => "OFF",
            2 => "STAND BY",
            3 => "PROGRAMMATA",
            4 => "IN ATTESA AVVIO",
            5 => "IN ESECUZIONE",
            6 => "IN PAUSA",
            7 => "FINE PROGRAMMA",
            8 => "GUASTO",
            9 => "PROGRAMMA INTERROTTO",
            10 => "IDLE",
            11 => "RISCIACQUO SOSPESO",
            12 => "SERVICE",
            13 => "SUPER FREEZING",
            14 => "SUPER COOLING",
            15 => "SUPER HEATING",
            16 => "CONTROLLO MANUALE",
            17 => "SCARICO ACQUA",
            _ => "SCONOSCIUTO"
        };
    }

    /// <summary>
    /// Builds one badge state for each flag group (HTTP, machine, system) from the BoardInfo that
    /// the last ReadBoardStatus left in the protocol. It then applies each state to both the
    /// dashboard and the status tab, so the two views always agree. The overall badge adds up the
    /// active flags and takes the worst severity.
    /// </summary>
    private void UpdateBoardStatusDisplay()
    {
        var info = protocol.BoardInfo;
        LbStatus.Content =
            $"FW:\t{FormatFirmwareVersion(info.ProgramNumber)}\t HEAP:\t{info.FreeHeap:N0}\t PSRAM:\t{info.FreePsram:N0}/{info.MaxPsram:N0}";
        // The raw integers are cast to their flag enums. Bits that no AddFlag call tests are
        // ignored, so they neither add messages nor change the color.
        var httpState = BuildHttpStatusState((HttpStatusFlags)info.httpStatus);
        var machineState = BuildMachineStatusState((MachineErrorFlags)info.machine_errors);
        var systemState = BuildSystemStatusState((SystemErrorFlags)info.systemErrors);

        ApplyBadge(BdHttpStatus, TxtHttpStatus, httpState);
        ApplyBadge(BdMachineStatus, TxtMachineStatus, machineState);
        ApplyBadge(BdSystemStatus, TxtSystemStatus, systemState);

        var activeCount = httpState.ActiveCount + machineState.ActiveCount + systemState.ActiveCount;
        var hasError = httpState.HasError || machineState.HasError || systemState.HasError;
        var hasWarning = httpState.HasWarning || machineState.HasWarning || systemState.HasWarning;
        // With no active flags the summary is a fixed text. Otherwise it gives per-group counts,
        // for example "HTTP 1, MACHINE 0, SYSTEM 2".
        var summary = activeCount == 0
            ? "Nessun errore attivo"
            : $"Flag attivi: HTTP {httpState.ActiveCount}, MACHINE {machineState.ActiveCount}, SYSTEM {systemState.ActiveCount}";

        TxtStatusTabSummary.Text =
            $"FW {FormatFirmwareVersion(info.ProgramNumber)} | Heap {info.FreeHeap:N0} | PSRAM {info.FreePsram:N0}/{info.MaxPsram:N0} | Eventi {info.PrintedEventCursor}/{info.EventCursor} | {summary}";
        TxtDashboardFirmwareValue.Text = FormatFirmwareVersion(info.ProgramNumber);
        TxtDashboardFirmwareLabel.Text = $"PROC {info.processStatus}";
        TxtDashboardHeapValue.Text = $"{info.FreeHeap:N0}";
        TxtDashboardHeapLabel.Text = "byte liberi";
        TxtDashboardPsramValue.Text = $"{info.FreePsram:N0}";
        TxtDashboardPsramLabel.Text = $"su {info.MaxPsram:N0} byte";
        TxtDashboardJsonValue.Text = info.jsonParserStatus.ToString();
        TxtDashboardJsonLabel.Text = $"Program status {info.jsonProgramStatus}";
        TxtDashboardEventsValue.Text = $"{info.PrintedEventCursor}/{info.EventCursor}";
        TxtDashboardEventsLabel.Text = "stampati / ricevuti";
        TxtStatusHttpDetails.Text = httpState.Details;
        TxtStatusMachineDetails.Text = machineState.Details;
        TxtStatusSystemDetails.Text = systemState.Details;
        ApplyBadge(BdStatusTabHttp, TxtStatusTabHttp, httpState);
        ApplyBadge(BdStatusTabMachine, TxtStatusTabMachine, machineState);
        ApplyBadge(BdStatusTabSystem, TxtStatusTabSystem, systemState);

        // Error outranks warning: if any group has an error, the overall badge is red even when
        // other groups have only warnings. The number in brackets counts all active flags across
        // the three groups.
        if (!hasError && !hasWarning)
        {
            ApplyBadge(BdOverallStatus, TxtOverallStatus, "BOARD OK", "Nessun flag di errore o warning rilevato.", BrushOk);
            ApplyBadge(BdStatusTabOverall, TxtStatusTabOverall, "BOARD OK", "Nessun flag di errore o warning rilevato.", BrushOk);
        }
        else if (!hasError)
        {
            ApplyBadge(BdOverallStatus, TxtOverallStatus, $"BOARD WARN ({activeCount})", summary, BrushWarning);
            ApplyBadge(BdStatusTabOverall, TxtStatusTabOverall, $"BOARD WARN ({activeCount})", summary, BrushWarning);
        }
        else
        {
            ApplyBadge(BdOverallStatus, TxtOverallStatus, $"BOARD ERR ({activeCount})", summary, BrushError);
            ApplyBadge(BdStatusTabOverall, TxtStatusTabOverall, $"BOARD ERR ({activeCount})", summary, BrushError);
        }
    }

    /// <summary>
    /// Checks four HTTP flags in a fixed order; the message order in the tooltip follows the order
    /// of these calls. Only the plain-HTTP fallback counts as a warning; the other three count as
    /// errors.
    /// </summary>
    private static StatusBadgeState BuildHttpStatusState(HttpStatusFlags flags)
    {
        var messages = new List<string>();
        var hasWarning = false;
        var hasError = false;

        AddFlag(messages, flags, HttpStatusFlags.ResponseBufferAllocFail, "Allocazione buffer risposta HTTP fallita",
            ref hasWarning, ref hasError);
        AddFlag(messages, flags, HttpStatusFlags.SslNoHeap, "Heap insufficiente per usare SSL", ref hasWarning,
            ref hasError);
        AddFlag(messages, flags, HttpStatusFlags.SslFallbackPlain, "Fallback automatico da HTTPS a HTTP plain",
            ref hasWarning, ref hasError, true);
        AddFlag(messages, flags, HttpStatusFlags.ClientInitFail, "Inizializzazione client HTTP fallita", ref hasWarning,
            ref hasError);

        return BuildBadgeState("HTTP", messages, hasWarning, hasError);
    }

    /// <summary>
    /// All four machine flags are errors, so any one of them turns the MACHINE badge red.
    /// </summary>
    private static StatusBadgeState BuildMachineStatusState(MachineErrorFlags flags)
    {
        var messages = new List<string>();
        var hasWarning = false;
        var hasError = false;

        AddFlag(messages, flags, MachineErrorFlags.InvalidEndpoint, "Endpoint macchina non valido o vuoto",
            ref hasWarning, ref hasError);
        AddFlag(messages, flags, MachineErrorFlags.Connection, "Connessione verso macchina fallita", ref hasWarning,
            ref hasError);
        AddFlag(messages, flags, MachineErrorFlags.Timeout, "Timeout risposta macchina", ref hasWarning,
            ref hasError);
        AddFlag(messages, flags, MachineErrorFlags.Login, "Errore login o sessione macchina", ref hasWarning, ref hasError);

        return BuildBadgeState("MACHINE", messages, hasWarning, hasError);
    }

    /// <summary>
    /// Only the DHCP fallback is a warning; missing hardware, link off, UART and generic HTTP
    /// errors are errors.
    /// </summary>
    private static StatusBadgeState BuildSystemStatusState(SystemErrorFlags flags)
    {
        var messages = new List<string>();
        var hasWarning = false;
        var hasError = false;

        AddFlag(messages, flags, SystemErrorFlags.EthNoHardware, "W5500 non rilevato", ref hasWarning,
            ref hasError);
        AddFlag(messages, flags, SystemErrorFlags.EthDhcpFail, "DHCP fallito, attivo fallback", ref hasWarning,
            ref hasError, true);
        AddFlag(messages, flags, SystemErrorFlags.EthLinkOff, "Cavo o link Ethernet assente", ref hasWarning,
            ref hasError);
        AddFlag(messages, flags, SystemErrorFlags.Uart, "Errore UART", ref hasWarning, ref hasError);
        AddFlag(messages, flags, SystemErrorFlags.HttpError, "Errore HTTP generico", ref hasWarning,
            ref hasError);

        return BuildBadgeState("SYSTEM", messages, hasWarning, hasError);
    }

    /// <summary>
    /// Works for any flag enum by widening both values to ulong and testing the mask bit. If the
    /// bit is clear, nothing changes. If it is set, the message is added and either hasWarning or
    /// hasError is raised, never both from one call. The ref flags are only ever set to true, so
    /// once raised they stay raised for the rest of the group. Example: current 0b0101 and mask
    /// 0b0100 give a non-zero result, so the message is added.
    /// </summary>
    private static void AddFlag<TEnum>(List<string> messages, TEnum currentFlags, TEnum flag, string message,
        ref bool hasWarning, ref bool hasError, bool warningOnly = false) where TEnum : Enum
    {
        var current = Convert.ToUInt64(currentFlags);
        var mask = Convert.ToUInt64(flag);
        if ((current & mask) == 0)
        {
            return;
        }

        messages.Add(message);

        if (warningOnly)
        {
            hasWarning = true;
            return;
        }

        hasError = true;
    }

    /// <summary>
    /// A computed badge: its text, tooltip, detail text, color, and the count and severity that
    /// UpdateBoardStatusDisplay adds up into the overall badge.
    /// </summary>
    private sealed class StatusBadgeState
    {
        public string Text { get; set; } = "";
        public string ToolTip { get; set; } = "";
        public string Details { get; set; } = "";
        public Brush Background { get; set; } = Brushes.DimGray;
        public int ActiveCount { get; set; }
        public bool HasWarning { get; set; }
        public bool HasError { get; set; }
    }

    /// <summary>
    /// No messages means "&lt;title&gt; OK" in green, with count zero and no severity. Otherwise
    /// the text is the title plus the message count, and the color is red if any error was raised,
    /// else orange. Example: HTTP with only the SSL fallback flag set gives "HTTP 1" on orange.
    /// Adding the client-init flag gives "HTTP 2" on red. The tooltip and details join the messages
    /// one per line.
    /// </summary>
    private static StatusBadgeState BuildBadgeState(string title, List<string> messages, bool hasWarning, bool hasError)
    {
        if (messages.Count == 0)
        {
            return new StatusBadgeState
            {
                Text = title + " OK",
                ToolTip = "Nessun flag attivo.",
                Details = "Nessun flag attivo.",
                Background = BrushOk
            };
        }

        var background = hasError ? BrushError : BrushWarning;

        return new StatusBadgeState
        {
            Text = $"{title} {messages.Count}",
            ToolTip = string.Join(Environment.NewLine, messages),
            Details = string.Join(Environment.NewLine, messages),
            Background = background,
            ActiveCount = messages.Count,
            HasWarning = hasWarning,
            HasError = hasError
        };
    }

    private static void ApplyBadge(Border border, TextBlock textBlock, StatusBadgeState state)
    {
        ApplyBadge(border, textBlock, state.Text, state.ToolTip, state.Background);
    }

    /// <summary>
    /// A null background falls back to the idle grey, so calls that pass only text and tooltip show
    /// a neutral badge.
    /// </summary>
    private static void ApplyBadge(Border border, TextBlock textBlock, string text, string toolTip, Brush? background = null)
    {
        border.Background = background ?? BrushIdle;
        border.ToolTip = toolTip;
        textBlock.Text = text;
        textBlock.ToolTip = toolTip;
    }

    /// <summary>
    /// Splits the program number into major and minor by 100, padding minor to two digits. Example:
    /// 205 gives "2.05", and 1203 gives "12.03".
    /// </summary>
    private static string FormatFirmwareVersion(uint programNumber)
    {
        var major = programNumber / 100;
        var minor = programNumber % 100;
        return $"{major}.{minor:00}";
    }

    /// <summary>
    /// The sections fill in a fixed order. An exception in one section stops the remaining ones,
    /// including the grid reload, and is discarded without a message, so some controls can keep
    /// their previous values.
    /// </summary>
    private void SetFormData()
    {
        try
        {
            SetSystemData();
            SetNetworkData();
            SetHttpData();
            SetHeaderData();
            LoadListParam();
        }
        catch (Exception)
        {
        }
    }

    private void SetSystemData()
    {
        // Byte buffers from the device are turned into text by Utils.BytesToString. The matching
        // Parse method writes them back with Utils.StringToBytes at a fixed length.
        TxtDeviceName.Text = Utils.BytesToString(protocol.prg.system.device_name, true, false);
        TxtMagic.Text = $"{protocol.prg.system.device_magic}";
        // Id and code are shown as four hex digits (for example 0x1A2B as "1A2B") because
        // ParseSystemData reads them back with a hex parser; a decimal display would not
        // round-trip.
        TxtId.Text = $"{protocol.prg.system.device_id:X4}";
        TxtCode.Text = $"{protocol.prg.system.device_code:X4}";
        TxtFrequency.Text = $"{protocol.prg.system.cpu_frequency}";
        // The machine serial lives in the http section of the program but is edited on the system
        // page; ParseSystemData writes it back to the same http field.
        TxtMachineSN.Text = Utils.BytesToString(protocol.prg.http.machine_sn, true, false);

        ChkSysSleep.IsChecked = (protocol.prg.system.flags & (uint)sys_config.Flags.SYS_LIGHT_SLEEP_800) != 0;

        // The combo box index is the printer type value itself, so the item order in the combo
        // must match the device's numbering.
        CmbPrinterType.SelectedIndex = protocol.prg.system.printer_type;

        ChkPrintOverIP.IsChecked = (protocol.prg.system.printer_flags & (uint)sys_config.PrinterFlags.PRINTER_USE_LAN) != 0;

        TxtBaudrate.Text = $"{protocol.prg.system.baudrate}";

        TxtPrinterIp.Text = Utils.GetIpString(protocol.prg.system.printer_ip);
    }

    private void SetNetworkData()
    {
        ChkDhcpDisable.IsChecked = (protocol.prg.network.flags & (uint)network_config.Flags.DHCP_DISABLE) != 0;

        TxtSsid.Text = Utils.BytesToString(protocol.prg.network.ssid, true, false);
        TxtPassword.Text = Utils.BytesToString(protocol.prg.network.password, true, false);

        TxtIp.Text = Utils.GetIpString(protocol.prg.network.ipaddress);
        TxtGateway.Text = Utils.GetIpString(protocol.prg.network.gateway);
        TxtMask.Text = Utils.GetIpString(protocol.prg.network.mask);


        TxtServerPort.Text = $"{protocol.prg.network.server_port}";
    }

    private void SetHttpData()
    {
        ChkHttpOn.IsChecked = (protocol.prg.http.flags & (uint)http_config.Flags.HTTP_CLIENT_ON) != 0;
        ChkHttpSSL.IsChecked = (protocol.prg.http.flags & (uint)http_config.Flags.HTTP_CLIENT_SSL) != 0;
        ChkHttpAuth.IsChecked = (protocol.prg.http.flags & (uint)http_config.Flags.HTTP_REQUIRE_AUTH) != 0;

        TxtHttpServer.Text = Utils.BytesToString(protocol.prg.http.server_endpoint, true, false);
        TxtHttpPort.Text = $"{protocol.prg.http.server_port}";
        TxtHttpTimeout.Text = $"{protocol.prg.http.server_timeout}";
        TxtHttpPolling.Text = $"{protocol.prg.http.server_polling_frequency}";
        TxtHttpPollingPath.Text = Utils.BytesToString(protocol.prg.http.server_polling_path, true, false);

        TxtHttpUsername.Text = Utils.BytesToString(protocol.prg.http.machine_username, true, false);
        TxtHttpPassword.Text = Utils.BytesToString(protocol.prg.http.machine_password, true, false);
    }

    private void SetHeaderData()
    {
        TxtRow1.Text = Utils.BytesToString(protocol.prg.header.row1, true, false);
        TxtRow2.Text = Utils.BytesToString(protocol.prg.header.row2, true, false);
        TxtRow3.Text = Utils.BytesToString(protocol.prg.header.row3, true, false);
        TxtRow4.Text = Utils.BytesToString(protocol.prg.header.row4, true, false);
        TxtRow5.Text = Utils.BytesToString(protocol.prg.header.row5, true, false);
    }


    /// <summary>
    /// Returns false as soon as any section throws, for example on a non-numeric or out-of-range
    /// value. The sections already parsed have by then overwritten their fields in protocol.prg, so
    /// a failed parse leaves the structure partly updated, though nothing is sent.
    /// </summary>
    private bool ParseFormData()
    {
        try
        {
            ParseSystemData();
            ParseNetworkData();
            ParseHttpData();
            ParseHeaderData();
        }
        catch (Exception)
        {
            return false;
        }

        return true;
    }

    private void ParseSystemData()
    {
        // The number passed to StringToBytes (32 here, 64 for the HTTP endpoint, 40 for header
        // rows) is the byte length of that field in the device structure.
        protocol.prg.system.device_name = Utils.StringToBytes(TxtDeviceName.Text, 32, true);
        protocol.prg.system.device_magic = Convert.ToUInt32(TxtMagic.Text);
        protocol.prg.system.device_id = Utils.StringToHex16(TxtId.Text);
        protocol.prg.system.device_code = Utils.StringToHex16(TxtCode.Text);
        // Convert.ToByte throws for values above 255, which makes ParseFormData return false.
        protocol.prg.system.cpu_frequency = Convert.ToByte(TxtFrequency.Text);
        protocol.prg.http.machine_sn = Utils.StringToBytes(TxtMachineSN.Text, 32, true);

        // The system flags are rebuilt from zero, so any bit in the device's value other than the
        // light-sleep bit is cleared when the configuration is written.
        uint flagsSys = 0;
        if (ChkSysSleep.IsChecked == true) flagsSys |= (uint)sys_config.Flags.SYS_LIGHT_SLEEP_800;
        protocol.prg.system.flags = flagsSys;

        protocol.prg.system.printer_type = (byte)CmbPrinterType.SelectedIndex;

        uint flags = 0;
        if (ChkPrintOverIP.IsChecked == true) flags |= (uint)sys_config.PrinterFlags.PRINTER_USE_LAN;
        // The printer flags are stored as a byte, so only the low eight bits of the built mask are
        // kept.
        protocol.prg.system.printer_flags = (byte)flags;

        protocol.prg.system.baudrate = Convert.ToUInt32(TxtBaudrate.Text);

        protocol.prg.system.printer_ip = Utils.GetIpUint(TxtPrinterIp.Text);
    }

    private void ParseNetworkData()
    {
        protocol.prg.network.ipaddress = Utils.GetIpUint(TxtIp.Text);
        protocol.prg.network.gateway = Utils.GetIpUint(TxtGateway.Text);
        protocol.prg.network.mask = Utils.GetIpUint(TxtMask.Text);

        // As with the system flags, only the DHCP-disable bit comes from the form; every other
        // network flag bit is cleared.
        uint flagsDhcp = 0;
        if (ChkDhcpDisable.IsChecked == true) flagsDhcp |= (uint)network_config.Flags.DHCP_DISABLE;
        protocol.prg.network.flags = flagsDhcp;

        protocol.prg.network.ssid = Utils.StringToBytes(TxtSsid.Text, 32, true);
        protocol.prg.network.password = Utils.StringToBytes(TxtPassword.Text, 32, true);


        protocol.prg.network.server_port = Convert.ToUInt16(TxtServerPort.Text);
    }

    private void ParseHttpData()
    {
        // All three HTTP flag bits come from the check boxes; any other bit previously set in
        // http.flags is dropped.
        uint flagsHttp = 0;
        if (ChkHttpOn.IsChecked == true) flagsHttp |= (uint)http_config.Flags.HTTP_CLIENT_ON;
        if (ChkHttpSSL.IsChecked == true) flagsHttp |= (uint)http_config.Flags.HTTP_CLIENT_SSL;
        if (ChkHttpAuth.IsChecked == true) flagsHttp |= (uint)http_config.Flags.HTTP_REQUIRE_AUTH;
        protocol.prg.http.flags = flagsHttp;

        protocol.prg.http.server_endpoint = Utils.StringToBytes(TxtHttpServer.Text, 64, true);
        protocol.prg.http.server_port = Convert.ToUInt16(TxtHttpPort.Text);
        protocol.prg.http.server_timeout = Convert.ToUInt16(TxtHttpTimeout.Text);
        protocol.prg.http.server_polling_frequency = Convert.ToUInt16(TxtHttpPolling.Text);
        protocol.prg.http.server_polling_path = Utils.StringToBytes(TxtHttpPollingPath.Text, 32, true);

        protocol.prg.http.machine_username = Utils.StringToBytes(TxtHttpUsername.Text, 32, true);
        protocol.prg.http.machine_password = Utils.StringToBytes(TxtHttpPassword.Text, 32, true);
    }

    private void ParseHeaderData()
    {
        protocol.prg.header.row1 = Utils.StringToBytes(TxtRow1.Text, 40, true);
        protocol.prg.header.row2 = Utils.StringToBytes(TxtRow2.Text, 40, true);
        protocol.prg.header.row3 = Utils.StringToBytes(TxtRow3.Text, 40, true);
        protocol.prg.header.row4 = Utils.StringToBytes(TxtRow4.Text, 40, true);
        protocol.prg.header.row5 = Utils.StringToBytes(TxtRow5.Text, 40, true);
    }


    /// <summary>
    /// Rebuilds the grid rows from the program's parameter array; row x shows parameter x. A
    /// parameter is enabled unless its print-disable bit is set. The flags column is four
    /// characters, one per bit, in the order title bold, value bold, two lines, separator, with "-"
    /// for a clear bit. For example, title bold plus separator gives "A--D".
    /// </summary>
    private void LoadListParam()
    {
        ListParam = [];

        for (var x = 0; x < protocol.prg.torrito.parameters.Length; x++)
        {
            var z = protocol.prg.torrito.parameters[x];

            var param = new ClsGridParam();

            param.Num = x;

            if ((z.Flags & (int)printer_jparam.EnumFlags.PRINT_DISABLE) != 0) param.Enable = false;
            else param.Enable = true;

            param.StringNome = Utils.BytesToString(z.Name, true, false);
            // An alignment value with no matching enum member shows as its number, because
            // Enum.ToString falls back to the numeric value.
            param.StringAlign = ((printer_jparam.EnumAlignment)z.Alignment).ToString();
            param.Separatore = z.Separator;

            param.StringFlags = "";

            if ((z.Flags & (int)printer_jparam.EnumFlags.PRINT_TITLE_BOLD) != 0) param.StringFlags += "A";
            else param.StringFlags += "-";

            if ((z.Flags & (int)printer_jparam.EnumFlags.PRINT_VALUE_BOLD) != 0) param.StringFlags += "B";
            else param.StringFlags += "-";

            if ((z.Flags & (int)printer_jparam.EnumFlags.PRINT_TWO_LINES) != 0) param.StringFlags += "C";
            else param.StringFlags += "-";

            if ((z.Flags & (int)printer_jparam.EnumFlags.PRINT_SEPARATOR) != 0) param.StringFlags += "D";
            else param.StringFlags += "-";

            ListParam.Add(param);
        }

        GridParam.AutoGenerateColumns = false;
        // A new list is assigned on every call, and Items.Refresh makes the grid redraw even when
        // the source reference is handled as unchanged.
        GridParam.ItemsSource = ListParam;
        GridParam.Items.Refresh();
    }

    /// <summary>
    /// Opens the editor for the selected parameter by its index. The grid is reloaded only when the
    /// dialog reports success, so a cancelled edit leaves the rows untouched.
    /// </summary>
    private void GridParam_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (GridParam.SelectedItem == null)
        {
            return;
        }

        var param = GridParam.SelectedItem as ClsGridParam;

        // The selected item is always a ClsGridParam because LoadListParam is the only code shown
        // that sets the grid's items.
        var d = new FrmPrintParam(ref protocol, param.Num);

        d.ShowDialog();

        if (d.DialogResult == true)
        {
            LoadListParam();
        }
    }

    /// <summary>
    /// The read is awaited before the form is filled, so the controls show the freshly read
    /// program; any failure while filling is handled inside SetFormData.
    /// </summary>
    private async void BtReadConfig_Click(object sender, RoutedEventArgs e)
    {
        await protocol.ReadProgram();
        ProgressBar.Value = 0;
        SetFormData();
    }

    /// <summary>
    /// Nothing is sent when parsing fails, and no message says why. A failed write shows a message.
    /// The progress bar is reset in both cases.
    /// </summary>
    private async void BtWriteConfig_Click(object sender, RoutedEventArgs e)
    {
        if (!ParseFormData())
        {
            return;
        }

        if (!await protocol.WriteProgram())
        {
            MessageBox.Show("Scrittura della configurazione non riuscita.");
        }

        ProgressBar.Value = 0;
    }

    /// <summary>
    /// Both status reads finish before either display updates. UpdateTorritoStatusDisplay checks
    /// TorritoStatusAvailable itself, so a failed Torrito read shows as unavailable rather than as
    /// stale values.
    /// </summary>
    private async void BtInfo_Click(object sender, RoutedEventArgs e)
    {
        await protocol.ReadBoardStatus();
        await protocol.ReadTorritoStatus();
        UpdateBoardStatusDisplay();
        UpdateTorritoStatusDisplay();

        ProgressBar.Value = 0;
    }

    private async void BtRestartStack_Click(object sender, RoutedEventArgs e)
    {
        await protocol.RestartTcpStack();
    }

    /// <summary>
    /// Cancelling the dialog leaves FileName empty and nothing happens. Only errors thrown by the
    /// OTA transfer are caught and shown; the progress bar is reset after the transfer either way.
    /// </summary>
    private async void BtUpgrade_Click(object sender, RoutedEventArgs e)
    {
        var openFileDialog = new OpenFileDialog();
        openFileDialog.Filter = "File BIN|*.bin|Tutti i files|*.*";
        openFileDialog.Multiselect = false;

        openFileDialog.ShowDialog();

        if (openFileDialog.FileName != "")
            if (File.Exists(openFileDialog.FileName))
            {
                var firmware = File.ReadAllBytes(openFileDialog.FileName);

                try
                {
                    await protocol.SendFirmwareOta(firmware);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Aggiornamento firmware non riuscito: {ex.Message}");
                }

                ProgressBar.Value = 0;
            }
    }

    private async void BtReboot_Click(object sender, RoutedEventArgs e)
    {
        await protocol.RestartBoard();
    }

    private async void BtTest_Click(object sender, RoutedEventArgs e)
    {
        await protocol.ReadTorritoProcessData();
    }

    public static void PrintString(string ip, List<string> lines)
    {
    }

    private async void BtHttpBuffer_Click(object sender, RoutedEventArgs e)
    {
        await protocol.ReadHttpBuffer();

        ProgressBar.Value = 0;
    }


    /// <summary>
    /// One grid row. Num is the index into the parameter array and is passed to the editor dialog;
    /// Index is a read-only copy of it for binding.
    /// </summary>
    public class ClsGridParam
    {
        public ClsGridParam()
        {
            Num = 0;
            StringNome = "";
            StringAlign = "";
            // '*' is only the starting value; LoadListParam always overwrites it with the
            // parameter's separator.
            Separatore = '*';
            StringFlags = "";
        }

        public int Num { get; set; }
        public int Index => Num;
        public bool Enable { get; set; }
        public string StringNome { get; set; }
        public string StringAlign { get; set; }
        public char Separatore { get; set; }
        public string StringFlags { get; set; }
    }

    /// <summary>
    /// Waits for discovery replies with a 1500 value passed to DiscoverDevicesAsync. The fields are
    /// filled only when exactly one device answers; with none or several, the current connection is
    /// kept.
    /// </summary>
    private async void BtSearch_Click(object sender, RoutedEventArgs e)
    {
        var devices = await protocol.DiscoverDevicesAsync(1500);

        if (devices == null)
        {
            return;
        }


        if (devices.Count == 1)
        {
            var res = devices[0];

            // The payload is parsed into ParsedData before the port is read from it; otherwise the
            // port would come from unparsed data.
            res.ParsedData.SetBuffer(res.Payload);

            TxtCnnIp.Text = $"{res.SenderIP}";
            TxtCnnPort.Text = $"{res.ParsedData.Port}";

            // The new address is applied right away, without waiting for the fields to lose focus.
            SetDeviceConnection();
        }
    }

    private void BtTorritoConnection_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new ConnessioneTorrito(BuildTorritoBaseAddress())
        {
            Owner = this
        };

        dlg.ShowDialog();
    }

    private string BuildTorritoBaseAddress()
    {
        var configuredHost = TxtHttpServer.Text.Trim();

        if (Uri.TryCreate(configuredHost, UriKind.Absolute, out var absoluteUri))
        {
            return absoluteUri.AbsoluteUri;
        }

        if (string.IsNullOrWhiteSpace(configuredHost))
        {
            configuredHost = "192.168.10.100";
        }

        var scheme = "https";

        var defaultPort = 443;

        return $"{scheme}://{configuredHost}:{defaultPort}/";
    }

    #region Logo conversion

    private void ImgLogo_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
    }

    /// <summary>
    /// Cancelling leaves FileName empty and keeps the current logo. If Load throws, the preview is
    /// not replaced and the error is shown.
    /// </summary>
    private void LbLoadLogo_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Cancelling the file dialog leaves FileName empty and keeps the current logo. If Load
        // throws, the preview is not replaced and the error is shown.
        try
        {
            var openFileDialog = new OpenFileDialog();

            openFileDialog.ShowDialog(this);

            if (openFileDialog.FileName != "")
            {
                logo.Load(openFileDialog.FileName);

                ImgLogo.Source = logo.BwPreview;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Impossibile caricare il logo: {ex.Message}");
        }
    }

    private void SliderThresholdBw_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider value is truncated to an int, and only its low eight bits are kept as the
        // threshold. For example, 200.6 gives 200, and 300 would wrap to 44.
        logo.Threshold = (byte)((int)e.NewValue & 0xff);
        // The image is rebuilt at the new threshold before the preview is read, so the preview
        // always matches the slider.
        logo.BuildImage();

        ImgLogo.Source = logo.BwPreview;

        var ss = logo.PrintJob;
    }

    #endregion
}
