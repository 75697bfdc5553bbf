/*
 * Runs the card service in-process through WebApplicationFactory and drives it over HTTP while a
 * TachoCard, built from EFs written to a temporary folder, plays a driver card through vpcd.
 * InsertCardAsync starts the card and returns an InsertedCard whose disposal cancels and awaits
 * it, which takes the card out. WaitForCardAsync polls /status until card_present matches, so each
 * test waits for insertion before its requests and for removal before checking the no-card case.
 * The client and the host behind it are shared by every test of the class.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using VirtualTachoCard;
using Xunit;

// Needs pcscd running with the vpcd driver (.ci/run starts it); the stand-in card plugs into
// "Virtual PCD 00 00", so the tests of this class run one after another.
public class CardServiceTests
{
    private static readonly HttpClient Client = new WebApplicationFactory<Program>().CreateClient();

    [Fact]
    public async Task Status_ReportsTheInsertedCardThenItsAbsence()
    {
        // The given ATR comes back as hex in atr, and card_id is that same hex behind ATR=.
        await using (await InsertCardAsync(new() { [0x0501] = new byte[] { 1, 2, 3 } }, new byte[] { 0x3B, 0x02, 0x14, 0x50 }))
        {
            JsonElement status = await WaitForCardAsync(true);
            Assert.True(status.GetProperty("reader_connected").GetBoolean());
            Assert.Equal("Virtual PCD 00 00", status.GetProperty("reader").GetString());
            Assert.Equal("3B021450", status.GetProperty("atr").GetString());
            Assert.Equal("ATR=3B021450", status.GetProperty("card_id").GetString());
            Assert.Equal(JsonValueKind.Null, status.GetProperty("error").ValueKind);
        }

        // Once the card is gone the reader still counts as connected, and the error names the
        // PC/SC code NoSmartcard.
        JsonElement empty = await WaitForCardAsync(false);
        Assert.True(empty.GetProperty("reader_connected").GetBoolean());
        Assert.Equal("Erreur connexion : NoSmartcard", empty.GetProperty("error").GetString());
    }

    [Fact]
    public async Task CardDownload_GivesEachHeldEfInFileOrderThenFailsWithoutCard()
    {
        // 0504 needs three READ BINARY chunks and ends on 6282, 0505 ends on 6B00 after two full
        // chunks, 050C is empty and skipped; the other EFs of the list are missing (6A82).
        byte[] ef0501 = Bytes(25, 1);
        byte[] ef0504 = Bytes(600, 4);
        byte[] ef0505 = Bytes(510, 5);
        byte[] ef0520 = Bytes(143, 32);
        var files = new Dictionary<ushort, byte[]>
        {
            [0x0520] = ef0520,
            [0x0505] = ef0505,
            [0x050C] = Array.Empty<byte>(),
            [0x0504] = ef0504,
            [0x0501] = ef0501,
        };
        // Each EF appears as its identifier, a three-byte big-endian length and its bytes, in
        // identifier order whatever the dictionary order, and the empty 050C is left out: 600
        // bytes give 00 02 58, 510 give 00 01 FE.
        byte[] expected =
        [
            0x05, 0x01, 0x00, 0x00, 25, .. ef0501,
            0x05, 0x04, 0x00, 0x02, 0x58, .. ef0504,
            0x05, 0x05, 0x00, 0x01, 0xFE, .. ef0505,
            0x05, 0x20, 0x00, 0x00, 143, .. ef0520,
        ];

        await using (await InsertCardAsync(files, null))
        {
            await WaitForCardAsync(true);
            using HttpResponseMessage response = await Client.GetAsync("/card-download");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("application/octet-stream", response.Content.Headers.ContentType?.MediaType);
            Assert.Equal(expected, await response.Content.ReadAsByteArrayAsync());

            // A page of another site that the user visits gets no leave to read the dump.
            using HttpRequestMessage foreign = new(HttpMethod.Get, "/card-download");
            foreign.Headers.Add("Origin", "https://other.example");
            using HttpResponseMessage foreignResponse = await Client.SendAsync(foreign);
            Assert.False(foreignResponse.Headers.Contains("Access-Control-Allow-Origin"));
        }

        await WaitForCardAsync(false);
        using HttpResponseMessage failed = await Client.GetAsync("/card-download");
        Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
        Assert.Contains("Erreur lors de la lecture de la carte", await failed.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Seeding Random makes every run produce the same bytes, and distinct seeds keep the EFs'
    /// contents apart.
    /// </summary>
    private static byte[] Bytes(int length, int seed)
    {
        var bytes = new byte[length];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    private static async Task<InsertedCard> InsertCardAsync(Dictionary<ushort, byte[]> files, byte[]? atr)
    {
        string folder = Directory.CreateTempSubdirectory("tacho-").FullName;
        foreach (var (fid, data) in files)
        {
            // X4 writes the hex name that TachoCard parses back, so 0x50C becomes 050C.
            await File.WriteAllBytesAsync(Path.Combine(folder, fid.ToString("X4")), data);
        }
        var card = new TachoCard(folder, atr);
        // The folder can go at once because the TachoCard constructor has already read every file
        // into memory.
        Directory.Delete(folder, true);
        var stop = new CancellationTokenSource();
        return new InsertedCard(stop, card.RunAsync(stop.Token));
    }

    private static async Task<JsonElement> WaitForCardAsync(bool present)
    {
        // Up to 51 polls with 50 pauses of 200 ms, ten seconds plus request time; on the last poll
        // the assertion fails if the state still differs.
        for (int attempt = 0; ; attempt++)
        {
            JsonElement status = JsonDocument.Parse(await Client.GetStringAsync("/status")).RootElement;
            if (status.GetProperty("card_present").GetBoolean() == present || attempt == 50)
            {
                Assert.Equal(present, status.GetProperty("card_present").GetBoolean());
                return status;
            }
            await Task.Delay(200);
        }
    }

    private sealed record InsertedCard(CancellationTokenSource Stop, Task Running) : IAsyncDisposable
    {
        /// <summary>
        /// RunAsync swallows the cancellation of its read loop, so this await completes once the
        /// card has closed its vpcd connection and rethrows anything else the card hit.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Stop.Cancel();
            await Running;
        }
    }
}
