using static Arduino_COM_Commands.ClsEspProtocol;
using System.Threading;
using System.Windows;

namespace Arduino_COM_Commands
{
    /// <summary>
    /// Logica di interazione per FirstView.xaml
    /// </summary>
    public partial class FirstView : Window
    {
        System.Timers.Timer tmrUdp;
        UdpDiscoveryResponse currentDevice;
        int udpSearchFailCounter = 0;

        public FirstView()
        {
            InitializeComponent();
        }

        private void BtClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            BtNext.Visibility = Visibility.Hidden;

            tmrUdp = new System.Timers.Timer();
            tmrUdp.Elapsed += TmrUdp_Elapsed;
            // The handler disables the timer as soon as it runs, so polls never overlap even
            // though one search lasts longer than this interval.
            tmrUdp.Interval = 200;

            tmrUdp.Enabled = true;
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a pool thread, so all UI changes go through the
        /// Dispatcher.
        /// </summary>
        private async void TmrUdp_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (tmrUdp != null)
                tmrUdp.Enabled = false;

            // Invocazione ASINCRONA (non blocca il thread principale)
            var devices = await ClsApplication.protocol.DiscoverDevicesAsync(1500);

            // Gestione di eventuali errori di rete: contano come una ricerca vuota
            if (devices == null)
            {
                devices = new List<UdpDiscoveryResponse>();
            }

            // Esamina i risultati della risposta
            if (devices.Count > 0)
            {
                // Il dispositivo ha risposto correttamente!
                udpSearchFailCounter = 0;
                // Only the first device that answers is used. The timer is not restarted on
                // success, so the search stops here.
                var dev = devices[0];
                currentDevice = dev;
                // The payload has to be parsed before Port and programNumber are read.
                dev.ParsedData.SetBuffer(dev.Payload); // parse data from the package
                ClsApplication.protocol.SetIpConnection(dev.SenderIP.ToString(), dev.ParsedData.Port); // Set the new Ip for the protocol

                Application.Current.Dispatcher.Invoke(() =>
                {
                    LoadingIndicator.IsActive = false;
                    LbInfo.Content = $"Device {dev.SenderIP.ToString()} - Versione {dev.ParsedData.programNumber}";
                    BtNext.Visibility = Visibility.Visible;
                });
            }
            else
            {
                // La lista è uscita vuota: nessun dispositivo ha risposto
                udpSearchFailCounter++;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // After 5 empty searches in a row the offline button appears while the search
                    // goes on. The counter is reset to 0 only by a successful answer.
                    if (udpSearchFailCounter < 5)
                    {
                        LoadingIndicator.IsActive = true;
                        LbInfo.Content = "Ricerca dispositivo...";
                        BtNext.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        LoadingIndicator.IsActive = true; // lascia attivo per dire che continua a cercare..
                        LbInfo.Content = "Ricerca dispositivo...";
                        BtNext.Visibility = Visibility.Visible;
                        BtNext.Content = "Continua offline >";
                    }

                    // On the UI thread, so BtNext_Click can't null or dispose the timer meanwhile.
                    if (tmrUdp != null)
                        tmrUdp.Enabled = true;
                });
            }
        }

        private void BtNext_Click(object sender, RoutedEventArgs e)
        {
            // When continuing offline without any answer, currentDevice is still null.
            new MainWindow(currentDevice).Show();
            tmrUdp.Enabled = false;
            tmrUdp.Elapsed -= TmrUdp_Elapsed;
            tmrUdp.Dispose();
            // Set to null so an Elapsed callback still in progress does not re-enable a disposed
            // timer.
            tmrUdp = null;
            this.Close();
        }
    }
}
