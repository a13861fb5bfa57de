/*
 * Runs a WPF dialog that connects to a Torrito machine over HTTP or HTTPS, sets or changes an
 * account password, logs in and out, and shows the machine's identity and state in a timestamped
 * log. Every button handler goes through RunOperationAsync, which disables the buttons, shows
 * progress, passes in the window's close token and turns the expected failure types into log
 * entries. Connect replaces the shared torritoClient and has to succeed before any other action,
 * because RequireClient refuses a client that is not discovered. Closing the window cancels
 * pending calls and disposes the client.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Arduino_COM_Commands
{
    public partial class ConnessioneTorrito : Window
    {
        /// <summary>
        /// Its token goes to every operation, so calls still running when the window closes are
        /// cancelled instead of updating a closed window.
        /// </summary>
        private readonly CancellationTokenSource closeCancellation = new();
        /// <summary>
        /// Null until the first Connect and replaced on each later Connect, so the other handlers
        /// reach it only through RequireClient.
        /// </summary>
        private TorritoProfessionalClient? torritoClient;

        public ConnessioneTorrito(string? suggestedBaseAddress = null)
        {
            InitializeComponent();

            // A null, empty or whitespace-only suggestion falls back to the built-in default
            // address.
            TxtBaseAddress.Text = string.IsNullOrWhiteSpace(suggestedBaseAddress)
                ? "https://192.168.10.90/"
                : suggestedBaseAddress;
            // Cleanup is tied to Closed so that it runs however the window is closed.
            Closed += ConnessioneTorrito_Closed;
        }

        private async void BtConnect_Click(object sender, RoutedEventArgs e)
        {
            await RunOperationAsync("Connessione alla macchina Torrito", async cancellationToken =>
            {
                // Each Connect starts from a new client, so the previous one is disposed first.
                torritoClient?.Dispose();
                // Comparing the nullable IsChecked with true makes an indeterminate checkbox count
                // as not accepting untrusted certificates.
                torritoClient = new TorritoProfessionalClient(ParseBaseAddress(TxtBaseAddress.Text), ChkAcceptUntrustedCertificate.IsChecked == true);
                var info = await torritoClient.DiscoverAsync(cancellationToken);

                TxtFabNumber.Text = info.SerialNumber;
                TxtConnectionSummary.Text = $"{info.DeviceId} / profSession v{info.SessionVersion}";
                AppendLog($"Macchina rilevata. Device ID: {info.DeviceId}; profSession: {info.SessionVersion}; FabNumber: {DisplayValue(info.SerialNumber)}");
            });
        }

        private async void BtRegisterAccount_Click(object sender, RoutedEventArgs e)
        {
            await RunOperationAsync("Impostazione nuova password", async cancellationToken =>
            {
                var client = RequireClient();
                var newPassword = PwdNew.Password;

                // The login that follows uses the new password, because the current one stops
                // being valid once the change succeeds.
                await client.InitializeOrChangePasswordAsync(TxtLoginName.Text, PwdCurrent.Password, newPassword, cancellationToken);
                var login = await client.LoginAsync(TxtLoginName.Text, newPassword, cancellationToken);
                // The password boxes are cleared only after both calls succeed, so after an error
                // they still hold the input for a retry.
                PwdCurrent.Clear();
                PwdNew.Clear();
                AppendLog(BuildLoginMessage("Password impostata e login eseguito", login));
                await ReadStateAsync(client, cancellationToken);
            });
        }

        private async void BtLogin_Click(object sender, RoutedEventArgs e)
        {
            await RunOperationAsync("Login account Torrito", async cancellationToken =>
            {
                var client = RequireClient();
                var login = await client.LoginAsync(TxtLoginName.Text, PwdCurrent.Password, cancellationToken);
                PwdCurrent.Clear();
                AppendLog(BuildLoginMessage("Login eseguito", login));
                await ReadStateAsync(client, cancellationToken);
            });
        }

        private async void BtLogout_Click(object sender, RoutedEventArgs e)
        {
            await RunOperationAsync("Chiusura sessione",
                async cancellationToken =>
                {
                    await RequireClient().LogoutAsync(cancellationToken);
                    AppendLog("Logout completato.");
                });
        }

        private async void BtReadState_Click(object sender, RoutedEventArgs e)
        {
            // The lambda returns ReadStateAsync's Task directly, so RunOperationAsync awaits it
            // and catches its errors.
            await RunOperationAsync("Lettura Ident e State", cancellationToken =>
            ReadStateAsync(RequireClient(), cancellationToken));
        }

        private async Task ReadStateAsync(TorritoProfessionalClient client, CancellationToken cancellationToken)
        {
            var snapshot = await client.ReadMachineStateAsync(cancellationToken);
            TxtFabNumber.Text = snapshot.SerialNumber;
            AppendLog($"FabNumber: {DisplayValue(snapshot.SerialNumber)}\r\nState:\r\n{snapshot.StateJson}");
        }

        /// <summary>
        /// Wraps every user action: the buttons stay disabled for the whole await, so two
        /// operations never run at once on the shared client.
        /// </summary>
        private async Task RunOperationAsync(string message, Func<CancellationToken, Task> operation)
        {
            SetBusy(true);
            AppendLog(message + "...");
            try
            {
                await operation(closeCancellation.Token);
            }
            catch (OperationCanceledException) when (closeCancellation.IsCancellationRequested)
            {
                // La finestra e stata chiusa mentre la comunicazione era in corso.
            }
            catch (Exception ex) when (ex is TorritoApiException or TorritoProtocolException or HttpRequestException or ArgumentException or TaskCanceledException)
            {
                // Cancellations caused by closing the window were already handled above, so any
                // TaskCanceledException left here is reported as a timeout. Exception types
                // outside this list are not caught here.
                AppendLog($"ERRORE: {(ex is TaskCanceledException ? "Timeout durante la comunicazione con la macchina." : ex.Message)}");
            }
            finally
            {
                // Runs after success and failure alike, so the buttons are always enabled again.
                SetBusy(false);
            }
        }

        private void SetBusy(bool isBusy)
        {
            BtConnect.IsEnabled = !isBusy;
            BtRegisterAccount.IsEnabled = !isBusy;
            BtLogin.IsEnabled = !isBusy;
            BtLogout.IsEnabled = !isBusy;
            BtReadState.IsEnabled = !isBusy;
            OperationProgress.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AppendLog(string message)
        {
            // The first real entry removes the "Pronto." placeholder, so the placeholder never
            // appears above log lines.
            if (TxtResponseLog.Text == "Pronto.")
            {
                TxtResponseLog.Clear();
            }

            // Entries after the first are separated by one blank line.
            if (TxtResponseLog.Text.Length > 0)
            {
                TxtResponseLog.AppendText("\r\n\r\n");
            }

            TxtResponseLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}");
            TxtResponseLog.ScrollToEnd();
        }

        private TorritoProfessionalClient RequireClient()
        {
            // Throwing a TorritoProtocolException makes RunOperationAsync log the hint instead of
            // failing when Connect was not pressed first.
            return torritoClient?.IsDiscovered == true
                ? torritoClient
                : throw new TorritoProtocolException("Premere prima 'Connetti'.");
        }

        private static Uri ParseBaseAddress(string value)
        {
            var normalizedValue = value.Trim();
            if (!normalizedValue.Contains("://", StringComparison.Ordinal))
            {
                normalizedValue = "https://" + normalizedValue;
            }

            return Uri.TryCreate(normalizedValue, UriKind.Absolute, out var uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                ? uri
                : throw new ArgumentException("Inserire un indirizzo HTTP/HTTPS valido.");
        }

        /// <summary>
        /// With TimeoutSeconds 300, an empty first name and last name "X", this returns "Login
        /// eseguito per X. Timeout: 300s."; with no usable name it gives "Login eseguito. Timeout:
        /// 300s.".
        /// </summary>
        private static string BuildLoginMessage(string prefix, TorritoLoginInfo login)
        {
            var timeout = login.TimeoutSeconds.HasValue ? $" Timeout: {login.TimeoutSeconds}s." : string.Empty;
            var userName = string.Join(" ", new[] { login.FirstName, login.LastName }.Where(value => !string.IsNullOrWhiteSpace(value)));

            return string.IsNullOrWhiteSpace(userName)
                ? $"{prefix}.{timeout}"
                : $"{prefix} per {userName}.{timeout}";
        }

        /// <summary>
        /// Used in log text so that a missing serial number is shown as "non disponibile" instead
        /// of an empty gap.
        /// </summary>
        private static string DisplayValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "non disponibile" : value;
        }

        private void ConnessioneTorrito_Closed(object? sender, EventArgs e)
        {
            // Cancels first so any operation still waiting stops, then disposes the client and
            // finally the token source.
            closeCancellation.Cancel();
            torritoClient?.Dispose();
            closeCancellation.Dispose();
        }
    }
}
