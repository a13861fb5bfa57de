/*
 * Wraps the Torrito machine's local HTTP API in one client whose calls share a single HttpClient
 * and its cookie container. DiscoverAsync must come first: it reads the device id from Devices/,
 * and every later device call builds its path from that stored id. LoginAsync obtains the session
 * cookie that ReadMachineStateAsync and LogoutAsync then carry, and
 * InitializeOrChangePasswordAsync sets an account's password. Every request goes through
 * SendAsync, which turns a non-success status into TorritoApiException. The replies that are read
 * go through Parse, which turns unreadable JSON into TorritoProtocolException.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Arduino_COM_Commands
{
    /// <summary>
    /// DeviceId is the property name found under Devices/, SessionVersion is the text of its
    /// profSession value, and SerialNumber is the FabNumber from Ident.
    /// </summary>
    public sealed record TorritoDeviceInfo(string DeviceId, string SessionVersion, string SerialNumber);

    /// <summary>
    /// Fields the reply leaves out come back as empty names and a null TimeoutSeconds.
    /// </summary>
    public sealed record TorritoLoginInfo(string FirstName, string LastName, int? TimeoutSeconds);

    /// <summary>
    /// StateJson is the State reply serialized again with indentation, not the raw body.
    /// </summary>
    public sealed record TorritoMachineState(string SerialNumber, string StateJson);

    /// <summary>
    /// Client of the Torrito machine's local API. The handler keeps the session cookie that Login
    /// sets, so State and Logout run within that session.
    /// </summary>
    public sealed class TorritoProfessionalClient : IDisposable
    {
        /// <summary>
        /// Created once and shared by every call, because an options instance caches serialization
        /// metadata.
        /// </summary>
        private static readonly JsonSerializerOptions IndentedJson = new() { WriteIndented = true };

        private readonly HttpClient http;
        /// <summary>
        /// Empty until DiscoverAsync succeeds. DevicePath and ReadMachineStateAsync put it into
        /// every device path.
        /// </summary>
        private string deviceId = "";

        /// <summary>
        /// The server certificate is accepted without validation only when
        /// acceptUntrustedCertificate is true.
        /// </summary>
        public TorritoProfessionalClient(Uri baseAddress, bool acceptUntrustedCertificate)
        {
            // One cookie container lasts for the client's lifetime, so the cookie set by Login
            // goes with every later request until Dispose.
            var handler = new HttpClientHandler { CookieContainer = new CookieContainer() };
            if (acceptUntrustedCertificate)
                handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;

            // Paths are relative, so the base must end with '/' to keep its own path.
            http = new HttpClient(handler)
            {
                BaseAddress = baseAddress.AbsoluteUri.EndsWith('/') ? baseAddress : new Uri(baseAddress.AbsoluteUri + "/")
            };
        }

        /// <summary>
        /// True only after a DiscoverAsync whose Ident read also succeeded, because the id is
        /// stored last.
        /// </summary>
        public bool IsDiscovered => deviceId.Length > 0;

        /// <summary>
        /// The first entry of Devices/ is the machine; its FabNumber comes from Ident.
        /// </summary>
        public async Task<TorritoDeviceInfo> DiscoverAsync(CancellationToken cancellationToken)
        {
            var devices = await SendAsync(HttpMethod.Get, "Devices/", null, "Ricerca della macchina non riuscita.", cancellationToken);
            // EnumerateObject throws InvalidOperationException when the root is not an object, and
            // a missing profSession throws KeyNotFoundException; Parse turns both into
            // TorritoProtocolException. ToString keeps the value whether it is a number or a
            // string.
            var (id, version) = Parse(devices, root =>
            {
                // Returns on the first property, so when several devices are listed only the first
                // in reply order is used.
                foreach (var device in root.EnumerateObject())
                    return (device.Name, device.Value.GetProperty("profSession").ToString());

                // Reached only for an empty object. This exception is not in Parse's filter, so it
                // leaves with its own message.
                throw new TorritoProtocolException("Nessun dispositivo trovato sulla macchina.");
            });

            // The id is stored only after Ident answers, so a failing Ident leaves any earlier
            // discovery as it was.
            var serialNumber = await ReadSerialNumberAsync(id, cancellationToken);
            deviceId = id;
            return new TorritoDeviceInfo(id, version, serialNumber);
        }

        public async Task<TorritoLoginInfo> LoginAsync(string login, string password, CancellationToken cancellationToken)
        {
            // The anonymous object is serialized with its property names as written, so the body
            // is {"LoginName":...,"Password":...}.
            var reply = await SendAsync(HttpMethod.Post, DevicePath("profSession/Login"), new { LoginName = login, Password = password },
                "Login non riuscito.", cancellationToken);

            // A missing field gives "" or null, but a present field of the wrong kind throws.
            // GetString on a number, or GetInt32 on a string or JSON null, throws
            // InvalidOperationException, and GetInt32 on a number outside the int range throws
            // FormatException; Parse wraps both.
            return Parse(reply, root => new TorritoLoginInfo(
                root.TryGetProperty("FirstName", out var firstName) ? firstName.GetString() ?? "" : "",
                root.TryGetProperty("LastName", out var lastName) ? lastName.GetString() ?? "" : "",
                root.TryGetProperty("Timeout", out var timeout) ? timeout.GetInt32() : null));
        }

        public async Task InitializeOrChangePasswordAsync(string login, string currentPassword, string newPassword, CancellationToken cancellationToken)
        {
            // Any success status counts, and the reply body is not parsed, so an empty 204 reply
            // is accepted.
            await SendAsync(HttpMethod.Put, DevicePath("profSession/Account"),
                new { LoginName = login, Password = currentPassword, NewPassword = newPassword },
                "Impostazione password non riuscita.", cancellationToken);
        }

        public async Task LogoutAsync(CancellationToken cancellationToken)
        {
            // The client does not remove the cookie itself; the container keeps it unless the
            // reply replaces or expires it.
            await SendAsync(HttpMethod.Post, DevicePath("profSession/Logout"), null, "Logout non riuscito.", cancellationToken);
        }

        public async Task<TorritoMachineState> ReadMachineStateAsync(CancellationToken cancellationToken)
        {
            // Ident is read again on each call, so each state carries the serial number of that
            // moment. If Ident fails, State is never requested.
            var serialNumber = await ReadSerialNumberAsync(deviceId, cancellationToken);
            // Relies on the session cookie from LoginAsync; any non-success status that comes back
            // becomes TorritoApiException.
            var state = await SendAsync(HttpMethod.Get, DevicePath("State"), null, "Lettura stato macchina non riuscita.", cancellationToken);

            // The lambda returns a string rather than the JsonElement, because Parse disposes the
            // document as soon as read returns.
            return new TorritoMachineState(serialNumber, Parse(state, root => JsonSerializer.Serialize(root, IndentedJson)));
        }

        public void Dispose()
        {
            // Also disposes the handler passed to the HttpClient constructor, which takes
            // ownership of it by default.
            http.Dispose();
        }

        private async Task<string> ReadSerialNumberAsync(string id, CancellationToken cancellationToken)
        {
            // The id is escaped so that an id containing '/' or '?' stays one path segment.
            // DevicePath escapes it the same way.
            var ident = await SendAsync(HttpMethod.Get, $"Devices/{Uri.EscapeDataString(id)}/Ident", null,
                "Lettura Ident non riuscita.", cancellationToken);

            // A FabNumber of JSON null gives "". A missing FabNumber throws KeyNotFoundException,
            // which Parse wraps.
            return Parse(ident, root => root.GetProperty("FabNumber").GetString() ?? "");
        }

        private string DevicePath(string path)
        {
            // For example, an id of "A B" gives Devices/A%20B/State.
            return $"Devices/{Uri.EscapeDataString(deviceId)}/{path}";
        }

        /// <summary>
        /// Returns the body of a success reply; any other status throws TorritoApiException.
        /// </summary>
        private async Task<string> SendAsync(HttpMethod method, string path, object? body, string failure, CancellationToken cancellationToken)
        {
            // The relative path is resolved against BaseAddress. The using disposes the request
            // and its content once the reply has been read.
            using var request = new HttpRequestMessage(method, path);
            // Requests without a body, such as the GETs and Logout, carry no Content and therefore
            // no Content-Type.
            if (body != null)
                request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

            using var response = await http.SendAsync(request, cancellationToken);
            // The body is read before the status check, so a failure carries the machine's reply
            // text in the exception.
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
                throw new TorritoApiException(response.StatusCode, failure, text);

            return text;
        }

        /// <summary>
        /// Bad JSON, a wrong kind of value or a missing field becomes TorritoProtocolException.
        /// </summary>
        private static T Parse<T>(string json, Func<JsonElement, T> read)
        {
            try
            {
                // The document is disposed when read returns, so read must copy out what it needs.
                // A JsonException from bad JSON is caught below.
                using var document = JsonDocument.Parse(json);
                return read(document.RootElement);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
            {
                // The caught exception becomes the inner exception. Any other exception, including
                // a TorritoProtocolException thrown by read, passes through unchanged.
                throw new TorritoProtocolException("Risposta della macchina non valida.", ex);
            }
        }
    }
}
