/*
 * Drives a WPF window that configures a USB-attached cloud receipt printer. Saved user settings
 * and an optional settings.toml fill the form; unless that file turns on FactoryMode, most
 * controls are hidden and only cloud type, node, host, port and progress stay visible. A send
 * starts from the config button or a finished QR scan and waits on a 500 ms timer. It then
 * validates the form, writes one batch of framed commands plus a sync frame through the printer
 * DLL, and runs an 8-second timer and progress bar before printing a done message and cutting. USB
 * arrival and removal messages open and close the DLL handles and feed PIDPrintStateMachine, while
 * the cloud buttons and combo boxes write host and port into Settings.Default, which Window_Closed
 * saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using ZalteNo.Properties;

namespace ZalteNo
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Window
  {
    /// <summary>
    /// Each array is a fixed command header. SendConfigsToPrinter follows most of them with a
    /// length byte and a payload. The language, density, audio and cloud-protocol headers take just
    /// one value byte, and the full cut is sent alone.
    /// </summary>
    private static readonly byte[] s_cmdSetVolume = new byte[] { 0x1f, 0x1b, 0x1f, 0x00, 0x00, 0x01, 0x55, 0x12 };
    private static readonly byte[] s_cmdSetDeviceID = new byte[] { 0x1f, 0x1b, 0x1f, 0x00, 0x00, 0x01, 0x55, 0x13 };
    private static readonly byte[] s_cmdSetHostAndPort = new byte[] { 0x1f, 0x1b, 0x1f, 0x00, 0x00, 0x01, 0x55, 0x14 };
    private static readonly byte[] s_cmdSetInterfaces = new byte[] { 0x1f, 0x1b, 0x1f, 0x00, 0x00, 0x01, 0x55, 0x15 };
    private static readonly byte[] s_cmdSetModel = new byte[] { 0x1f, 0x1b, 0x1f, 0x00, 0x00, 0x01, 0x55, 0x16 };
    private static readonly byte[] s_cmdSetOptions = new byte[] { 0x1f, 0x1b, 0x1f, 0x00, 0x00, 0x01, 0x55, 0x17 };
    private static readonly byte[] s_cmdSetLang = new byte[] { 0x1f, 0x1b, 0x1f, 0xfe };
    private static readonly byte[] s_cmdSync = new byte[] { 0x1f, 0x1b, 0x1f, 0x00, 0x00, 0x01, 0x55, 0x10 };
    private static readonly byte[] s_cmdFullCut = new byte[] { 0x1d, 0x56, 0x00 };
    private static readonly byte[] s_cmdSwitchCloudProtocol = new byte[] { 0x1f, 0x1b, 0x1f, 0x00, 0x00, 0x01, 0x55, 0x1a, 0x01 };
    private static readonly byte[] s_cmdDensityCompensation = new byte[] { 0x1f, 0x1b, 0x1f, 0x13, 0x15 };
    private static readonly byte[] s_cmdSetAudioSolution = new byte[] { 0x1f, 0x1b, 0x1f, 0x00, 0x00, 0x0a, 0x0c };
    private static readonly byte[] s_cmdSetVersion = new byte[] { 0x1f, 0x1b, 0x1f, 0x00, 0x00, 0x01, 0x55, 0x18 };
    private static readonly byte[] s_cmdGetOptions = new byte[] { 0x1f, 0x1b, 0x1f, 0x00, 0x00, 0x01, 0x55, 0x19 };

    private IntPtr _usbWriteHandle = IntPtr.Zero;
    private IntPtr _usbReadHandle = IntPtr.Zero;
    private IntPtr _windowHandle;
    /// <summary>
    /// Debounce timer (500 ms): each scanned character or config click restarts it, and its tick
    /// performs the send.
    /// </summary>
    private readonly DispatcherTimer _qrScanModeTimer = new DispatcherTimer();
    /// <summary>
    /// Started after a send; when _qrSyncTimeout passes it prints the done message and cuts the
    /// paper.
    /// </summary>
    private readonly DispatcherTimer _qrSyncDoneTimer = new DispatcherTimer();
    /// <summary>
    /// Ticks once a second to move progressBar toward its maximum, which the constructor sets to
    /// the sync timeout in seconds (8).
    /// </summary>
    private readonly DispatcherTimer _progressBarTimer = new DispatcherTimer();
    /// <summary>
    /// One timeout shared by the sync-done timer, the progress bar maximum and the state machine
    /// start.
    /// </summary>
    private readonly TimeSpan _qrSyncTimeout = new TimeSpan(0, 0, 8);
    private readonly PIDPrintStateMachine _pidPrintStateMachine = new PIDPrintStateMachine();

    /// <summary>
    /// Stored as bits in Settings.Default.cloudProtocol; the constructor only tests the MeiTuan bit
    /// (2), so any other value selects the xpc button.
    /// </summary>
    private enum CloudProtocol : int
    {
      ValmeVia = 1,
      MeiTuan = 2
    }

    private enum CloudType : int
    {
      Public = 0,
      Private = 1
    }

    /// <summary>
    /// Bit flags OR-ed into the interfaces mask; each checkbox in supportedInterfacesPanel carries
    /// one of them.
    /// </summary>
    private enum PrinterInterfaceMask : int
    {
      Ethernet = 1,
      Wifi = 2,
      LteOrGprs = 4,
      Bluetooth = 16
    }

    /// <summary>
    /// Values go to the printer as one byte after s_cmdSetAudioSolution.
    /// </summary>
    private enum AudioSolution : int
    {
      Common = 85,
      YingFeng = 0,
      MeiTuan = 1
    }

    private class PrinterInterfaceInfo
    {
      public String Name { get; set; }
      public PrinterInterfaceMask Mask { get; set; }
    }

    /// <summary>
    /// Shape of settings.toml as read by Nett: a System table holding a FactoryMode flag.
    /// </summary>
    private class SettingsRoot
    {
      public SettingsSystem System { get; set; }
    }

    private class SettingsSystem
    {
      public Boolean FactoryMode { get; set; }
    }

    /// <summary>
    /// gettextNoop only marks the names for translation; they are translated when the checkboxes
    /// and combo items are built.
    /// </summary>
    private static readonly List<PrinterInterfaceInfo> s_interfaceInfos = new List<PrinterInterfaceInfo>()
    {
      new PrinterInterfaceInfo {Name = Translator.gettextNoop("Ethernet"), Mask = PrinterInterfaceMask.Ethernet},
      new PrinterInterfaceInfo {Name = Translator.gettextNoop("WIFI"), Mask = PrinterInterfaceMask.Wifi},
      new PrinterInterfaceInfo {Name = Translator.gettextNoop("4G/2G"), Mask = PrinterInterfaceMask.LteOrGprs},
      new PrinterInterfaceInfo {Name = Translator.gettextNoop("Bluetooth"), Mask = PrinterInterfaceMask.Bluetooth}
    };

    /// <summary>
    /// Each entry becomes the Tag of a public node combo item, whose index is saved as
    /// publicCloudNodeIndex.
    /// </summary>
    private static readonly IList<ServerInfo> s_publicServerInfos = new List<ServerInfo>()
    {
      new ServerInfo(Translator.gettextNoop("China"), "www.printcloud.example", 9001),
      new ServerInfo(Translator.gettextNoop("Singapore"), "sg.printcloud.example", 9001),
      new ServerInfo(Translator.gettextNoop("Frankfurt"), "gm.printcloud.example", 9001),
    };

    private static ServerInfo s_privateServerInfo = new ServerInfo(Translator.gettextNoop("China Private"), "private.printcloud.example", 19001);

    private static readonly IList<AudioSolutionInfo> s_audioSolutionInfos = new List<AudioSolutionInfo>()
    {
      new AudioSolutionInfo(Translator.gettextNoop("Common"), (uint)AudioSolution.Common),
      new AudioSolutionInfo(Translator.gettextNoop("YingFeng"), (uint)AudioSolution.YingFeng),
      new AudioSolutionInfo(Translator.gettextNoop("MeiTuan"), (uint)AudioSolution.MeiTuan)
    };

    /// <summary>
    /// Stays null when settings.toml does not exist, which every FactoryMode check treats as not
    /// being in factory mode.
    /// </summary>
    private SettingsRoot _settings = null;

    public MainWindow()
    {
      InitializeComponent();

      // Host and port are saved here and put back at the end, because setting checkboxes and combo
      // indices below fires handlers that overwrite Settings.Default.host and port.
      var hostTemp = Settings.Default.host;
      var portTemp = Settings.Default.port;

      Title = Translator.gettext.GetString("ValmeVia Cloud Printer Configurator {0}", AssemblyVersion);

      _qrScanModeTimer.Tick += new EventHandler(qrScanModeTimer_Tick);
      _qrScanModeTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);

      _qrSyncDoneTimer.Tick += new EventHandler(qrSyncDoneTimer_Tick);
      _qrSyncDoneTimer.Interval = _qrSyncTimeout;

      _progressBarTimer.Tick += new EventHandler(progressBarTimer_Tick);
      _progressBarTimer.Interval = new TimeSpan(0, 0, 0, 1);
      // An 8-second interval with 1-second ticks gives a maximum of 8 steps.
      progressBar.Maximum = _qrSyncDoneTimer.Interval.TotalSeconds;

      InitSupportedInterfaces();
      // Called by hand so the model text box shows only if the last (custom) item is already
      // selected.
      modelComboBox_SelectionChanged(modelComboBox, null);
      SetPrinterOptions(Settings.Default.options);

      // Copying P4 into the private button raises privateCloudButton_Checked when it is true,
      // which lays out the cloud controls for the saved choice.
      privateCloudButton.IsChecked = P4.IsChecked;

      var settingsFile = Path.Combine(Directory.GetCurrentDirectory(), "settings.toml");
      if (File.Exists(settingsFile))
      {
        // A file without a System table leaves System null, and the checks below treat that as
        // non-factory.
        _settings = Nett.Toml.ReadString<SettingsRoot>(File.ReadAllText(settingsFile));
      }

      foreach (var _serverInfo in s_publicServerInfos)
      {
        var _comboboxItem = new ComboBoxItem() { Content = Translator.gettext.GetString(_serverInfo.Name), Tag = _serverInfo };
        publicCloudNodesCombobox.Items.Add(_comboboxItem);
      }
      // Setting the index fires publicCloudNodesCombobox_SelectionChanged, which overwrites host
      // and port until the restore at the end.
      publicCloudNodesCombobox.SelectedIndex = Settings.Default.publicCloudNodeIndex;
      publicCloudNodeLabel.Visibility = publicCloudButton.IsChecked.Value ? Visibility.Visible : Visibility.Collapsed;
      publicCloudNodesCombobox.Visibility = publicCloudButton.IsChecked.Value ? Visibility.Visible : Visibility.Collapsed;

      foreach (var _audioSolutionInfo in s_audioSolutionInfos)
      {
        var _comboboxItem = new ComboBoxItem() { Content = Translator.gettext.GetString(_audioSolutionInfo.Name), Tag = _audioSolutionInfo };
        audioSolutionCombobox.Items.Add(_comboboxItem);
      }

      // Outside factory mode, every leaf control of cfgItemsGrid not in the list is hidden rather
      // than collapsed, so the grid keeps its layout.
      if (_settings is null || _settings.System?.FactoryMode != true)
      {
        Title = Translator.gettext.GetString("Cloud Printer Configurator {0}", AssemblyVersion);

        var _leafChilds = FindLeafChildren<UIElement>(cfgItemsGrid);
        var _visibleChilds = new List<UIElement>()
        {
          cloudTypeLabel,
          cloudTypePanel,
          publicCloudButton,
          publicCloudNodeLabel,
          publicCloudNodesCombobox,
          privateCloudButton,
          portLabel,
          portTextBox,
          hostLabel,
          hostTextBox,
          progressLabel,
          progressBar
        };
        var _itemsToHide = _leafChilds.Except(_visibleChilds);
        foreach (var item in _itemsToHide)
        {
          item.Visibility = Visibility.Hidden;
        }
      }

      // Checking either button runs its Checked handler, which changes the audio selection; the
      // saved audio index is applied after it so the saved value wins.
      if ((Settings.Default.cloudProtocol & (uint)CloudProtocol.MeiTuan) != 0)
      {
        mtcButton.IsChecked = true;
      }
      else
      {
        xpcButton.IsChecked = true;
      }

      // An out-of-range saved index falls back to the first entry.
      if (Settings.Default.audioSolutionIndex < s_audioSolutionInfos.Count)
      {
        audioSolutionCombobox.SelectedIndex = Settings.Default.audioSolutionIndex;
      }
      else
      {
        audioSolutionCombobox.SelectedIndex = 0;
      }

      Settings.Default.host = hostTemp;
      Settings.Default.port = portTemp;
    }

    public String AssemblyVersion
    {
      get
      {
        return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
      }
    }

    /// <summary>
    /// Keeps the saved mask in step with every checkbox click.
    /// </summary>
    private void OnInterfaceCheckBoxClick(object sender, RoutedEventArgs e)
    {
      Settings.Default.interfaces = GetInterfacesMask();
    }

    /// <summary>
    /// Builds one checkbox per entry, tagged with its PrinterInterfaceInfo so the mask methods can
    /// read the bit back, then ticks the boxes from the saved mask.
    /// </summary>
    private void InitSupportedInterfaces()
    {
      foreach (var info in s_interfaceInfos)
      {
        var _checkBox = new CheckBox() { Tag = info, Content = Translator.gettext.GetString(info.Name) };
        _checkBox.Click += OnInterfaceCheckBoxClick;
        supportedInterfacesPanel.Children.Add(_checkBox);
      }

      SetInterfacesMask(Settings.Default.interfaces);
    }

    /// <summary>
    /// Walks a panel tree depth-first and lazily, yielding non-panel elements of type T. Nested
    /// panels are searched but never yielded themselves, and controls inside non-panel containers
    /// are not reached.
    /// </summary>
    public static IEnumerable<T> FindLeafChildren<T>(Panel panel) where T : UIElement
    {
      if (panel is null)
      {
        yield break;
      }

      foreach (UIElement elem in panel.Children)
      {
        if (elem is null)
        {
          continue;
        }

        if (elem is Panel childPanel)
        {
          foreach (T childOfChild in FindLeafChildren<T>(childPanel))
          {
            yield return childOfChild;
          }
        }
        else if (elem is T child)
        {
          yield return child;
        }
      }
    }

    /// <summary>
    /// The last model item stands for a custom model typed into modelTextBox.
    /// </summary>
    private Boolean IsSelectedCustomModel()
    {
      return modelComboBox.SelectedIndex == modelComboBox.Items.Count - 1;
    }

    /// <summary>
    /// Compares the selected item's string content; an item whose content is not a string never
    /// matches.
    /// </summary>
    private Boolean IsSelectedModel(String model)
    {
      var _comboboxItem = modelComboBox.SelectedItem as ComboBoxItem;
      var _comboboxText = _comboboxItem?.Content as String;
      return _comboboxText == model;
    }

    private Boolean IsSelectedT271UModel()
    {
      return IsSelectedModel("T271U");
    }

    private int FindAudioSolutionIndexByValue(AudioSolution value)
    {
      var _index = 0;
      foreach (var _info in s_audioSolutionInfos)
      {
        if (_info.Value == (uint)value)
        {
          return _index;
        }

        ++_index;
      }

      return _index;
    }

    /// <summary>
    /// For the custom item the typed text is the model; otherwise it is the combo box text.
    /// </summary>
    private String GetPrinterModel()
    {
      if (IsSelectedCustomModel())
        return modelTextBox.Text;
      else
        return modelComboBox.Text;
    }

    /// <summary>
    /// ORs the Mask of every checked interface checkbox; for example, Ethernet and WIFI checked
    /// give 1 | 2 = 3.
    /// </summary>
    private UInt32 GetInterfacesMask()
    {
      UInt32 mask = 0;
      foreach (var _checkBox in FindLeafChildren<CheckBox>(supportedInterfacesPanel))
      {
        if (_checkBox.IsChecked == true)
        {
          var info = (PrinterInterfaceInfo)_checkBox.Tag;
          mask = mask | (UInt32)info.Mask;
        }
      }

      return mask;
    }

    /// <summary>
    /// Each checkbox is ticked when its bit is set; mask 18 (WIFI 2 plus Bluetooth 16) ticks only
    /// those two.
    /// </summary>
    private void SetInterfacesMask(UInt32 mask)
    {
      foreach (var _checkBox in FindLeafChildren<CheckBox>(supportedInterfacesPanel))
      {
        var info = (PrinterInterfaceInfo)_checkBox.Tag;
        _checkBox.IsChecked = (mask & (UInt32)info.Mask) != 0;
      }
    }

    /// <summary>
    /// Turns the low four mask bits into a position in the list below and keeps higher bits as they
    /// are. Ethernet | Wifi = 3 is found at index 4, giving 4; Ethernet | Bluetooth = 17 splits
    /// into 1 (index 0) and 16, giving 16. A low-bit combination not in the list, such as 0, maps
    /// to index 0.
    /// </summary>
    private UInt32 InterfacesMaskToValue(UInt32 mask)
    {
      List<UInt32> masks = new List<UInt32>
      {
        (UInt32)PrinterInterfaceMask.Ethernet,
        (UInt32)PrinterInterfaceMask.LteOrGprs,
        (UInt32)PrinterInterfaceMask.Wifi,
        (UInt32)PrinterInterfaceMask.Ethernet | (UInt32)PrinterInterfaceMask.LteOrGprs,
        (UInt32)PrinterInterfaceMask.Ethernet | (UInt32)PrinterInterfaceMask.Wifi,
        (UInt32)PrinterInterfaceMask.Wifi | (UInt32)PrinterInterfaceMask.LteOrGprs,
        (UInt32)PrinterInterfaceMask.Ethernet | (UInt32)PrinterInterfaceMask.Wifi | (UInt32)PrinterInterfaceMask.LteOrGprs
      };
      UInt32 m0 = mask & 0x0000000f;
      UInt32 m1 = mask & 0xfffffff0;

      int index = masks.IndexOf(m0);
      if (index < 0)
      {
        index = 0;
      }

      return (UInt32)index | m1;
    }

    /// <summary>
    /// Starts at 0x1c and adds 1 for WIFI, 2 for 4G/2G and 3 for Bluetooth; WIFI plus 4G/2G gives
    /// 0x1f.
    /// </summary>
    private byte GetT271UVersion()
    {
      byte version = 0x1c;

      UInt32 mask = GetInterfacesMask();
      if ((mask & (UInt32)PrinterInterfaceMask.Wifi) != 0)
      {
        version += 0x01;
      }

      if ((mask & (UInt32)PrinterInterfaceMask.LteOrGprs) != 0)
      {
        version += 0x02;
      }

      if ((mask & (UInt32)PrinterInterfaceMask.Bluetooth) != 0)
      {
        version += 0x03;
      }

      return version;
    }

    /// <summary>
    /// Runs once the 500 ms wait has passed since the last scanned character or config click.
    /// </summary>
    private void qrScanModeTimer_Tick(object sender, EventArgs e)
    {
      var timer = (DispatcherTimer)sender;
      timer.Stop();
      // Marks the device ID as consumed, so the next scanned character starts a fresh ID.
      deviceIdTextBox.Tag = true;
      if (SendConfigsToPrinter())
      {
        _pidPrintStateMachine.Start(_qrSyncTimeout);
      }
      else
      {
        // SendConfigsToPrinter rejected the input before starting the progress bar, so the panel
        // disabled by configButton_Click is enabled again here.
        rootPanel.IsEnabled = true;
      }
    }

    /// <summary>
    /// Fires _qrSyncTimeout after the sync frame; it prints the message followed by eight line
    /// feeds, then sends the cut.
    /// </summary>
    private void qrSyncDoneTimer_Tick(object sender, EventArgs e)
    {
      var timer = (DispatcherTimer)sender;
      timer.Stop();

      PrinterWrite(Encoding.ASCII.GetBytes("Sync Done! Please restart to take effect." + new string('\n', 8)));
      PrinterWrite(s_cmdFullCut);

      ProgressBarStop();
    }

    /// <summary>
    /// Adds one per second; reaching the maximum ends the bar and re-enables the window.
    /// </summary>
    private void progressBarTimer_Tick(object sender, EventArgs e)
    {
      var _dispatcherTimer = sender as DispatcherTimer;
      progressBar.Value += 1;
      if (progressBar.Value >= progressBar.Maximum)
      {
        _dispatcherTimer.Stop();
        ProgressBarStop();
      }
    }

    /// <summary>
    /// Stopping before starting makes the first step come one full second after this call.
    /// </summary>
    private void ProgressBarStart()
    {
      progressBar.Value = 0;
      _progressBarTimer.Stop();
      _progressBarTimer.Start();
    }

    /// <summary>
    /// Shared end point of the sync timer, the progress timer and the reconnect path; it also
    /// re-enables rootPanel.
    /// </summary>
    private void ProgressBarStop()
    {
      _progressBarTimer.Stop();
      progressBar.Value = progressBar.Maximum;
      rootPanel.IsEnabled = true;
    }

    /// <summary>
    /// Tries to open the printer at start-up, since a device that is already plugged in sends no
    /// arrival broadcast.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      OnPrinterConnected();
    }

    /// <summary>
    /// Saves the form state; the cloud protocol is stored as a single bit, MeiTuan (2) or ValmeVia
    /// (1).
    /// </summary>
    private void Window_Closed(object sender, EventArgs e)
    {
      Settings.Default.host = hostTextBox.Text;
      Settings.Default.port = portTextBox.Text;
      Settings.Default.publicCloudNodeIndex = publicCloudNodesCombobox.SelectedIndex;
      Settings.Default.audioSolutionIndex = audioSolutionCombobox.SelectedIndex;
      Settings.Default.options = GetPrinterOptions();
      UInt32 cloudProtocol = 0;
      if (mtcButton.IsChecked == true)
      {
        cloudProtocol |= (UInt32)CloudProtocol.MeiTuan;
      }
      else
      {
        cloudProtocol |= (UInt32)CloudProtocol.ValmeVia;
      }
      Settings.Default.cloudProtocol = cloudProtocol;

      Settings.Default.Save();

      // Closes the handles and removes the notification registered in OnSourceInitialized.
      OnPrinterDisconnected();
      Usb.UnregisterUsbDeviceNotification();
    }

    /// <summary>
    /// The window handle exists only after the source is initialized, so the message hook and the
    /// USB notification are set up here.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
      base.OnSourceInitialized(e);
      HwndSource _windowSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
      if (_windowSource != null)
      {
        _windowHandle = _windowSource.Handle;
        _windowSource.AddHook(HwndHandler);
        Usb.RegisterUsbDeviceNotification(_windowHandle);
      }
    }

    /// <summary>
    /// Treats both zero and the DLL's invalid value as no printer.
    /// </summary>
    private Boolean IsPrinterHandleValid(IntPtr handle)
    {
      return handle != IntPtr.Zero && handle.ToInt32() != JsPrinterDll.InvalidHandle;
    }

    /// <summary>
    /// Opens a write handle and then a separate read handle; if the write open fails, the read
    /// handle is not opened.
    /// </summary>
    private void OnPrinterConnected()
    {
      if (!IsPrinterHandleValid(_usbWriteHandle))
      {
        _usbWriteHandle = JsPrinterDll.OpenUsb();
        if (!IsPrinterHandleValid(_usbWriteHandle))
        {
          statusLabel.Content = Translator.gettext.GetString("Disconnected");
          _usbWriteHandle = IntPtr.Zero;
          return;
        }

        _usbReadHandle = JsPrinterDll.OpenUsb();
      }

      statusLabel.Content = Translator.gettext.GetString("Connected");

      // The state machine hears of every connection. Once it reaches its final state, it is
      // stopped, and after 3 s on a worker thread a command is written and the progress bar ended
      // back on the UI thread through Dispatcher.Invoke.
      _pidPrintStateMachine.OnConnected();
      if (_pidPrintStateMachine.IsFinalState())
      {
        _pidPrintStateMachine.Stop();

        Task.Factory.StartNew(() =>
        {
          Thread.Sleep(3000);
          Dispatcher.Invoke(new Action(() =>
          {
            PrinterWrite(new byte[] { 0x1f, 0x1b, 0x1f, 0x00, 0x00, 0x01, 0x64, 0x00 });
            ProgressBarStop();
          }));
        });
      }
    }

    /// <summary>
    /// Only the write handle decides whether the handles are closed; the state machine is told of
    /// the disconnect in every case.
    /// </summary>
    private void OnPrinterDisconnected()
    {
      if (IsPrinterHandleValid(_usbWriteHandle))
      {
        JsPrinterDll.CloseUsb(_usbWriteHandle);
        JsPrinterDll.CloseUsb(_usbReadHandle);
        _usbWriteHandle = IntPtr.Zero;
        statusLabel.Content = Translator.gettext.GetString("Disconnected");
        _qrSyncDoneTimer.Stop();
      }

      _pidPrintStateMachine.OnDisconnected();
    }

    /// <summary>
    /// Copies the bytes into unmanaged memory for the DLL and frees it in finally, even if the
    /// write throws. Returns the byte count the DLL reports, or 0 with no write handle; the status
    /// label shows the outcome with the current device ID.
    /// </summary>
    private UInt32 PrinterWrite(byte[] data)
    {
      if (!IsPrinterHandleValid(_usbWriteHandle))
      {
        return 0;
      }

      var _bufferPtr = Marshal.AllocHGlobal(data.Length);
      UInt32 _writeBytes = 0;

      try
      {
        Marshal.Copy(data, 0, _bufferPtr, data.Length);
        if (JsPrinterDll.WriteUsb(_usbWriteHandle, _bufferPtr, (UInt32)data.Length, ref _writeBytes))
        {
          statusLabel.Content = String.Format(Translator.gettext.GetString("Sended {0} Bytes (SN:{1}) @ {2}"), _writeBytes, deviceIdTextBox.Text, DateTime.Now.ToString());
        }
        else
        {
          statusLabel.Content = String.Format(Translator.gettext.GetString("Send failed: (SN:{0}) @ {1}"), deviceIdTextBox.Text, DateTime.Now.ToString());
        }
      }
      finally
      {
        Marshal.FreeHGlobal(_bufferPtr);
      }

      return _writeBytes;
    }

    /// <summary>
    /// Returns null when there is no read handle; otherwise a buffer of exactly size bytes passed
    /// to ReadUsb.
    /// </summary>
    private byte[] PrinterRead(UInt32 size)
    {
      if (!IsPrinterHandleValid(_usbReadHandle))
      {
        return null;
      }

      var data = new byte[size];
      UInt32 _readBytes = 0;
      JsPrinterDll.ReadUsb(_usbReadHandle, data, (UInt32)data.Length, ref _readBytes);

      return data;
    }

    /// <summary>
    /// Compares wparam with the removal and arrival codes and reads the broadcast header from
    /// lparam. Setting handled to false lets other hooks and default processing still see every
    /// message.
    /// </summary>
    private IntPtr HwndHandler(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref Boolean handled)
    {
      // Only device-interface broadcasts count.
      if ((int)wparam == Usb.DbtDeviceRemoveComplete)
      {
        var header = (Usb.DevBroadcastHeader)Marshal.PtrToStructure(lparam, typeof(Usb.DevBroadcastHeader));
        if (header.DeviceType == Usb.DbtDevTypDeviceInterface)
        {
          OnPrinterDisconnected();
        }
      }
      else if ((int)wparam == Usb.DbtDeviceArrival)
      {
        var header = (Usb.DevBroadcastHeader)Marshal.PtrToStructure(lparam, typeof(Usb.DevBroadcastHeader));
        if (header.DeviceType == Usb.DbtDevTypDeviceInterface)
        {
          OnPrinterConnected();
        }
      }

      handled = false;
      return IntPtr.Zero;
    }

    /// <summary>
    /// Sends the options query, waits 100 ms for the reply and reads four bytes as a little-endian
    /// value, so bytes 01 02 00 00 give 0x0201 = 513. Throws InvalidPrinterReadException when there
    /// is no read handle.
    /// </summary>
    private UInt32 queryOptionsFromDevice()
    {
      PrinterWrite(s_cmdGetOptions);

      System.Threading.Thread.Sleep(100);
      var data = PrinterRead(4);
      if (data is null || data.Length != 4)
      {
        throw new InvalidPrinterReadException();
      }

      return (UInt32)(data[0] | (data[1] << 8) | (data[2] << 16) | (data[3] << 24));
    }

    /// <summary>
    /// Validates the form, builds one batch of framed commands and writes it, then writes a
    /// separate sync frame. Returns false before anything is sent or the progress bar starts when a
    /// check fails; returns true once both writes were attempted and the sync-done timer started.
    /// </summary>
    private Boolean SendConfigsToPrinter()
    {
      if (!IsPrinterHandleValid(_usbWriteHandle))
      {
        MessageBox.Show(Translator.gettext.GetString("No printer connected!"), Translator.gettext.GetString("Connection Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        return false;
      }

      // Checks run in order (printer, device ID, host, port), and the first failure shows a
      // message box and stops.
      var _pidValidationResult = new PIDValidationRule().Validate(deviceIdTextBox.Text, System.Globalization.CultureInfo.CurrentCulture);
      if (!_pidValidationResult.IsValid)
      {
        MessageBox.Show(_pidValidationResult.ErrorContent.ToString(), Translator.gettext.GetString("Data Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        return false;
      }
      if (hostTextBox.Text.Length <= 0)
      {
        MessageBox.Show(Translator.gettext.GetString("Empty host not allowed!"), Translator.gettext.GetString("Data Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        return false;
      }
      if (portTextBox.Text.Length <= 0)
      {
        MessageBox.Show(Translator.gettext.GetString("Empty port not allowed!"), Translator.gettext.GetString("Data Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        return false;
      }
      // The port goes out as two bytes, so it must be a number from 0 to 65535.
      if (!UInt16.TryParse(portTextBox.Text, out var port))
      {
        MessageBox.Show(Translator.gettext.GetString("Invalid port!"), Translator.gettext.GetString("Data Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        return false;
      }

      UInt32 options = 0;
      ProgressBarStart();

      // Outside factory mode, the batch holds only the host/port and cloud-protocol commands.
      var cmds = new MemoryStream();
      if (_settings?.System?.FactoryMode == true)
      {
        byte[] bytes;

        bytes = Encoding.ASCII.GetBytes(GetPrinterModel());
        cmds.Write(s_cmdSetModel, 0, s_cmdSetModel.Length);
        // A one-byte length comes before the ASCII model text, so "C58H" gives 4 and then four
        // bytes.
        cmds.WriteByte((byte)bytes.Length);
        cmds.Write(bytes, 0, bytes.Length);
      }

      if (_settings?.System?.FactoryMode == true)
      {
        cmds.Write(s_cmdSetInterfaces, 0, s_cmdSetInterfaces.Length);
        cmds.WriteByte(1);
        // The payload is one byte: the value from InterfacesMaskToValue, truncated to a byte.
        cmds.WriteByte((byte)InterfacesMaskToValue(GetInterfacesMask()));
      }

      if (_settings?.System?.FactoryMode == true)
      {
        // Only the T271U model gets the version byte from GetT271UVersion.
        if (IsSelectedT271UModel())
        {
          cmds.Write(s_cmdSetVersion, 0, s_cmdSetVersion.Length);
          cmds.WriteByte(1);
          cmds.WriteByte(GetT271UVersion());
        }
      }

      if (_settings?.System?.FactoryMode == true)
      {
        // The ID "AB12" yields a length byte of 5, then the four characters and a zero.
        var did = Encoding.ASCII.GetBytes(deviceIdTextBox.Text);

        cmds.Write(s_cmdSetDeviceID, 0, s_cmdSetDeviceID.Length);
        cmds.WriteByte((byte)(did.Length + 1)); // Includes trailing zero
        cmds.Write(did, 0, did.Length);
        cmds.WriteByte(0);
      }

      {
        // Always sent. The payload is the port, low byte first, then the host, so host "abc" with
        // port 9001 (0x2329) gives length 5, then 0x29, 0x23, 'a', 'b', 'c'.
        var host = Encoding.ASCII.GetBytes(hostTextBox.Text);

        cmds.Write(s_cmdSetHostAndPort, 0, s_cmdSetHostAndPort.Length);
        cmds.WriteByte((byte)(host.Length + 2)); // X-byte for host and 2 bytes for port
        cmds.WriteByte((byte)((port >> 0) & 0xFF));
        cmds.WriteByte((byte)((port >> 8) & 0xFF));
        cmds.Write(host, 0, host.Length);
      }

      if (_settings?.System?.FactoryMode == true)
      {
        cmds.Write(s_cmdSetVolume, 0, s_cmdSetVolume.Length);
        cmds.WriteByte(1);
        // The slider value is truncated to a byte.
        cmds.WriteByte((byte)volumeSlider.Value);
      }

      if (_settings?.System?.FactoryMode == true)
      {
        // The audio solution is sent only while the MeiTuan protocol is selected; its byte is the
        // Value of the tagged AudioSolutionInfo.
        if (mtcButton.IsChecked == true)
        {
          cmds.Write(s_cmdSetAudioSolution, 0, s_cmdSetAudioSolution.Length);
          cmds.WriteByte((byte)((AudioSolutionInfo)((ComboBoxItem)audioSolutionCombobox.SelectedItem).Tag).Value);
        }
      }

      // The language command has no length byte: one value follows, 1 when P3 is checked and 0
      // otherwise.
      if (_settings?.System?.FactoryMode == true && IsSelectedModel("58IIH"))
      {
        cmds.Write(s_cmdSetLang, 0, s_cmdSetLang.Length);
        if (P3.IsChecked == true)
        {
          cmds.WriteByte(0x01);
        }
        else
        {
          cmds.WriteByte(0x00);
        }
      }

      if (_settings?.System?.FactoryMode == true)
      {
        if (GetPrinterModel() == "C58H")
        {
          cmds.Write(s_cmdDensityCompensation, 0, s_cmdDensityCompensation.Length);
          cmds.WriteByte((byte)(densityCompensation.IsChecked == true ? 1 : 0));
        }

        // Options come from the optionsPanel checkboxes and go out as four bytes, low byte first,
        // so 0x00000108 is sent as 08 01 00 00.
        options = GetPrinterOptions();
        cmds.Write(s_cmdSetOptions, 0, s_cmdSetOptions.Length);
        cmds.WriteByte(4);
        cmds.WriteByte((byte)((options >> 0) & 0xFF));
        cmds.WriteByte((byte)((options >> 8) & 0xFF));
        cmds.WriteByte((byte)((options >> 16) & 0xFF));
        cmds.WriteByte((byte)((options >> 24) & 0xFF));
      }
      else
      {
        // Outside factory mode, the printer gets one protocol byte: 1 for private cloud and 0 for
        // public.
        cmds.Write(s_cmdSwitchCloudProtocol, 0, s_cmdSwitchCloudProtocol.Length);
        if (privateCloudButton.IsChecked == true)
        {
          cmds.WriteByte(1);
        }
        else
        {
          cmds.WriteByte(0);
        }
      }

      PrinterWrite(cmds.ToArray());

      // The sync frame is written on its own, after the configuration batch, with a single 0 value
      // byte.
      cmds = new MemoryStream();
      cmds.Write(s_cmdSync, 0, s_cmdSync.Length);
      cmds.WriteByte(0);
      PrinterWrite(cmds.ToArray());

      // Restarting the timer makes the 8-second wait count from this send.
      _qrSyncDoneTimer.Stop();
      _qrSyncDoneTimer.Start();

      return true;
    }

    /// <summary>
    /// Disables the window, cancels any pending sync-done message and restarts the debounce timer,
    /// whose tick performs the send.
    /// </summary>
    private void configButton_Click(object sender, RoutedEventArgs e)
    {
      rootPanel.IsEnabled = false;
      _qrSyncDoneTimer.Stop();

      _qrScanModeTimer.Stop();
      _qrScanModeTimer.Start();
    }

    /// <summary>
    /// Recurses only into StackPanel children, matched by exact type name. Each CheckBox name after
    /// its first character is a bit number, so "P3" checked sets bit 3 and unchecked clears it; a
    /// name without a number there makes Int32.Parse throw.
    /// </summary>
    private void TraverseControl(UIElementCollection uiControls, ref UInt32 result)
    {
      foreach (UIElement uiElem in uiControls)
      {
        switch (uiElem.GetType().Name)
        {
          case "StackPanel":
            TraverseControl((uiElem as StackPanel).Children, ref result);
            break;
          case "CheckBox":
            var _checkBox = uiElem as CheckBox;
            var bit = Int32.Parse(_checkBox.Name.Substring(1));
            if (_checkBox.IsChecked == true)
            {
              result |= ((UInt32)1 << bit);
            }
            else
            {
              result &= ~((UInt32)1 << bit);
            }
            break;
          default: break;
        }
      }
    }

    /// <summary>
    /// Reverse of TraverseControl: options 0x08 ticks the box for bit 3 and unticks boxes whose
    /// bits are clear.
    /// </summary>
    private void TraverseControlSet(UIElementCollection uiControls, UInt32 options)
    {
      foreach (UIElement uiElem in uiControls)
      {
        switch (uiElem.GetType().Name)
        {
          case "StackPanel":
            TraverseControlSet((uiElem as StackPanel).Children, options);
            break;
          case "CheckBox":
            var _checkBox = uiElem as CheckBox;
            var bit = Int32.Parse(_checkBox.Name.Substring(1));
            _checkBox.IsChecked = ((int)options & (1 << bit)) != 0;
            break;
          default: break;
        }
      }
    }

    private UInt32 GetPrinterOptions()
    {
      UInt32 options = 0x00000000;
      TraverseControl(optionsPanel.Children, ref options);

      return options;
    }

    private void SetPrinterOptions(UInt32 options)
    {
      TraverseControlSet(optionsPanel.Children, options);
    }

    /// <summary>
    /// Turning scan mode on disables every leaf control of rootPanel except the scan toggle, its
    /// label and the status labels; turning it off enables them all again.
    /// </summary>
    private void SetQrScanMode(Boolean enabled)
    {
      UIElement[] alwaysEnabledElements = new UIElement[]
      {
        qrScanModeLabel,
        qrScanModeCheckBox,
        statusTitleLabel,
        statusLabel,
      };

      foreach (var elem in FindLeafChildren<UIElement>(rootPanel))
      {
        Func<Boolean> IsAlwaysEnabledElement = () =>
        {
          foreach (var e in alwaysEnabledElements)
          {
            if (elem == e)
            {
              return true;
            }
          }
          return false;
        };

        if (IsAlwaysEnabledElement())
        {
          continue;
        }

        elem.IsEnabled = !enabled;
      }
    }

    /// <summary>
    /// Window-wide input handler while scan mode is on. A null or true Tag means a new scan, so the
    /// old ID is cleared first. Only a letter or digit is appended, and each one restarts the 500
    /// ms timer, so the send begins half a second after the last character.
    /// </summary>
    void QrScanModePreviewTextInput(object sender, TextCompositionEventArgs e)
    {
      if (deviceIdTextBox.Tag is null || (Boolean)deviceIdTextBox.Tag)
      {
        deviceIdTextBox.Text = "";
        deviceIdTextBox.Tag = false;
      }

      if (!Char.IsLetterOrDigit(e.Text[0]))
      {
        return;
      }

      deviceIdTextBox.Text += e.Text;

      _qrScanModeTimer.Stop();
      _qrScanModeTimer.Start();
    }

    void qrScanModeCheckBox_Click(object sender, RoutedEventArgs e)
    {
      CheckBox _checkBox = (CheckBox)sender;

      SetQrScanMode(_checkBox.IsChecked == true);

      // Discard previously scanned characters
      deviceIdTextBox.Text = "";

      // setup Device ID
      if (_checkBox.IsChecked == true)
      {
        // Hooking the window's PreviewTextInput lets scanner keystrokes reach the handler
        // whichever control has focus.
        this.PreviewTextInput += QrScanModePreviewTextInput;
      }
      else
      {
        this.PreviewTextInput -= QrScanModePreviewTextInput;
      }
    }

    /// <summary>
    /// The null check covers calls during InitializeComponent, before modelTextBox is assigned.
    /// </summary>
    private void modelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (modelTextBox is null)
      {
        return;
      }

      modelTextBox.Visibility = IsSelectedCustomModel() ? Visibility.Visible : Visibility.Collapsed;
      if (modelTextBox.Visibility == Visibility.Visible)
      {
        modelTextBox.Focus();
      }
    }

    /// <summary>
    /// Normalizes the ID to upper-case A-Z and 0-9, so " ab-1" becomes "AB1". The old caret index
    /// is put back only when the text actually changed.
    /// </summary>
    private void deviceIdTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
      var textBox = sender as TextBox;
      var text = textBox.Text;
      var caretIdx = textBox.CaretIndex;

      textBox.Text = textBox.Text.Trim().ToUpper();
      var chars = from c in textBox.Text
                  where ('0' <= c && c <= '9') || ('A' <= c && c <= 'Z')
                  select c;
      textBox.Text = new String(chars.ToArray());

      if (text == textBox.Text)
      {
        return;
      }

      textBox.CaretIndex = caretIdx;
    }

    /// <summary>
    /// Points host and port at the private server entry.
    /// </summary>
    private void P4_Checked(object sender, RoutedEventArgs e)
    {
      Settings.Default.host = s_privateServerInfo.Host;
      Settings.Default.port = s_privateServerInfo.Port.ToString();
    }

    /// <summary>
    /// With no public node selected, host and port fall back to a fixed public host on port 9001.
    /// </summary>
    private void P4_Unchecked(object sender, RoutedEventArgs e)
    {
      if (publicCloudNodesCombobox.SelectedIndex < 0)
      {
        Settings.Default.host = "www.printcloud.example";
        Settings.Default.port = "9001";
      }
      else
      {
        var _comboboxItem = publicCloudNodesCombobox.SelectedItem as ComboBoxItem;
        var _publicServer = _comboboxItem.Tag as ServerInfo;
        Settings.Default.host = _publicServer.Host;
        Settings.Default.port = _publicServer.Port.ToString();
      }
    }

    /// <summary>
    /// The null check skips calls made during InitializeComponent. P4_Unchecked is called directly
    /// because setting IsChecked to its current value raises no event.
    /// </summary>
    private void publicCloudButton_Checked(object sender, RoutedEventArgs e)
    {
      if (P4 is null)
      {
        return;
      }

      P4.IsChecked = false;
      P4_Unchecked(sender, e);
      publicCloudNodeLabel.Visibility = P4.IsChecked.Value ? Visibility.Collapsed : Visibility.Visible;
      publicCloudNodesCombobox.Visibility = P4.IsChecked.Value ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Mirror of publicCloudButton_Checked: it checks P4, applies the private server and hides the
    /// node selector.
    /// </summary>
    private void privateCloudButton_Checked(object sender, RoutedEventArgs e)
    {
      if (P4 is null)
      {
        return;
      }

      P4.IsChecked = true;
      P4_Checked(sender, e);
      publicCloudNodeLabel.Visibility = P4.IsChecked.Value ? Visibility.Collapsed : Visibility.Visible;
      publicCloudNodesCombobox.Visibility = P4.IsChecked.Value ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Writes the chosen node's host and port into Settings.Default.
    /// </summary>
    private void publicCloudNodesCombobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      var _comboboxItem = publicCloudNodesCombobox.SelectedItem as ComboBoxItem;
      var _publicServer = _comboboxItem.Tag as ServerInfo;
      Settings.Default.host = _publicServer.Host;
      Settings.Default.port = _publicServer.Port.ToString();
    }

    /// <summary>
    /// Shows the cloud type controls again, selects the Common audio solution and re-applies host
    /// and port for whichever cloud type is checked.
    /// </summary>
    private void xpcButton_Checked(object sender, RoutedEventArgs e)
    {
      if (publicCloudButton is null)
      {
        return;
      }

      publicCloudButton.Visibility = Visibility.Visible;
      privateCloudButton.Visibility = Visibility.Visible;
      cloudTypeLabel.Visibility = Visibility.Visible;
      audioSolutionCombobox.SelectedIndex = FindAudioSolutionIndexByValue(AudioSolution.Common);

      if (publicCloudButton.IsChecked == true)
      {
        publicCloudButton_Checked(sender, e);
      }
      else
      {
        privateCloudButton_Checked(sender, e);
      }
    }

    /// <summary>
    /// Hides the cloud type controls, clears P4, selects the MeiTuan audio solution and fixes host
    /// and port to a set host on port 8026.
    /// </summary>
    private void mtcButton_Checked(object sender, RoutedEventArgs e)
    {
      if (publicCloudButton is null)
      {
        return;
      }

      publicCloudButton.Visibility = Visibility.Hidden;
      privateCloudButton.Visibility = Visibility.Hidden;
      publicCloudNodeLabel.Visibility = Visibility.Hidden;
      publicCloudNodesCombobox.Visibility = Visibility.Hidden;
      cloudTypeLabel.Visibility = Visibility.Hidden;
      P4.IsChecked = false;
      audioSolutionCombobox.SelectedIndex = FindAudioSolutionIndexByValue(AudioSolution.MeiTuan);
      Settings.Default.host = "wasp-open.meituan.com";
      Settings.Default.port = "8026";
    }

    private void privateCloudButton_Click(object sender, RoutedEventArgs e)
    {

    }

    private void publicCloudButton_Click(object sender, RoutedEventArgs e)
    {

    }
  }

}
