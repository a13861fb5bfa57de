/*
 * Starts the TorritoMachine web application in-process over HTTPS and drives
 * TorritoProfessionalClient against it through discovery, password setup, login, state reading and
 * logout, plus the refused cases. The server is configured with command-line style arguments, so
 * the device id, fab number, session version, names and timeout asserted below all come from
 * InitializeAsync. ConnectAsync runs discovery before each test's other calls.
 */
using System.Net;
using System.Text.Json;
using Arduino_COM_Commands;
using Microsoft.AspNetCore.Builder;
using TorritoMachine;
using Xunit;

namespace Arduino_COM_Commands.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test and runs InitializeAsync and DisposeAsync around
    /// it, so every test gets a fresh server with no password set yet.
    /// </summary>
    public class TorritoClientTests : IAsyncLifetime
    {
        private WebApplication machine = null!;
        private Uri address = null!;

        public async Task InitializeAsync()
        {
            // Port 0 lets the OS pick a free port. The Torrito keys set the values the tests
            // expect, with SessionVersion coming back as the string "2" and SessionTimeout as the
            // login timeout of 300.
            machine = ClsTorritoMachine.Build([
                "--urls", "https://127.0.0.1:0",
                "--Logging:LogLevel:Default=Warning",
                "--Torrito:DeviceId=000177135922",
                "--Torrito:FabNumber=FAB-4711",
                "--Torrito:SessionVersion=2",
                "--Torrito:SessionTimeout=300",
                "--Torrito:Accounts:Tecnico:FirstName=Anna",
                "--Torrito:Accounts:Tecnico:LastName=Verdi"]);
            await machine.StartAsync();
            // With port 0, the real bound address is known only once the server has started, so
            // Urls is read after StartAsync.
            address = new Uri(machine.Urls.First());
        }

        public async Task DisposeAsync()
        {
            await machine.DisposeAsync();
        }

        private async Task<TorritoProfessionalClient> ConnectAsync()
        {
            // Passing true makes the client accept the server's certificate; the last test shows
            // that discovery fails with false.
            var client = new TorritoProfessionalClient(address, true);
            await client.DiscoverAsync(CancellationToken.None);
            return client;
        }

        [Fact]
        public async Task Connect_FillsDeviceIdVersionAndFabNumber()
        {
            using var client = new TorritoProfessionalClient(address, true);

            var info = await client.DiscoverAsync(CancellationToken.None);

            Assert.True(client.IsDiscovered);
            Assert.Equal("000177135922", info.DeviceId);
            Assert.Equal("2", info.SessionVersion);
            Assert.Equal("FAB-4711", info.SerialNumber);
        }

        [Fact]
        public async Task SetPasswordThenLogin_GivesNamesAndTimeout()
        {
            using var client = await ConnectAsync();

            // An empty old password initializes the account on the fresh server, while a wrong
            // non-empty old password is refused as a change.
            await client.InitializeOrChangePasswordAsync("Tecnico", "", "segreta", CancellationToken.None);
            var login = await client.LoginAsync("Tecnico", "segreta", CancellationToken.None);

            Assert.Equal(new TorritoLoginInfo("Anna", "Verdi", 300), login);
        }

        [Fact]
        public async Task ReadStateAfterLogin_GivesFabNumberAndStateJson()
        {
            using var client = await ConnectAsync();
            await client.InitializeOrChangePasswordAsync("Tecnico", "", "segreta", CancellationToken.None);
            await client.LoginAsync("Tecnico", "segreta", CancellationToken.None);

            var state = await client.ReadMachineStateAsync(CancellationToken.None);

            Assert.Equal("FAB-4711", state.SerialNumber);
            Assert.Equal(5, JsonDocument.Parse(state.StateJson).RootElement.GetProperty("Status").GetInt32());
        }

        [Fact]
        public async Task LogoutThenReadState_IsRefused()
        {
            using var client = await ConnectAsync();
            await client.InitializeOrChangePasswordAsync("Tecnico", "", "segreta", CancellationToken.None);
            await client.LoginAsync("Tecnico", "segreta", CancellationToken.None);

            await client.LogoutAsync(CancellationToken.None);

            // After logout the server answers 401, and the client surfaces this as a
            // TorritoApiException carrying that status.
            var ex = await Assert.ThrowsAsync<TorritoApiException>(() => client.ReadMachineStateAsync(CancellationToken.None));
            Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
        }

        [Fact]
        public async Task WrongPassword_IsRefusedForLoginAndForAPasswordChange()
        {
            using var client = await ConnectAsync();
            await client.InitializeOrChangePasswordAsync("Tecnico", "", "segreta", CancellationToken.None);

            var login = await Assert.ThrowsAsync<TorritoApiException>(() => client.LoginAsync("Tecnico", "sbagliata", CancellationToken.None));
            var change = await Assert.ThrowsAsync<TorritoApiException>(
                () => client.InitializeOrChangePasswordAsync("Tecnico", "sbagliata", "nuova", CancellationToken.None));

            Assert.Equal(HttpStatusCode.Unauthorized, login.StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, change.StatusCode);
        }

        [Fact]
        public async Task UntrustedCertificate_FailsUnlessAccepted()
        {
            using var client = new TorritoProfessionalClient(address, false);

            // With certificate acceptance off, the connection fails before any HTTP response
            // arrives. This gives an HttpRequestException rather than a TorritoApiException, and
            // the client stays undiscovered.
            await Assert.ThrowsAsync<HttpRequestException>(() => client.DiscoverAsync(CancellationToken.None));
            Assert.False(client.IsDiscovered);
        }
    }
}
