// Device stand-in: a tachograph driver card that plugs into the vsmartcard vpcd reader
// "Virtual PCD 00 00" (127.0.0.1:35963) and answers, after ISO 7816-4, only what
// CardDownloadService sends. Its EFs come from a folder, one file per EF named by its identifier
// in hex (e.g. 0520). Usage: VirtualTachoCard <folder> [ATR in hex]. Stopping it takes the card out.
using System.Globalization;
using System.Net.Sockets;

namespace VirtualTachoCard
{
    public class TachoCard
    {
        private static readonly byte[] DfTachoAid = { 0xFF, 0x54, 0x41, 0x43, 0x48, 0x4F };
        private static readonly byte[] DefaultAtr = { 0x3B, 0x80, 0x80, 0x01, 0x01 };

        private readonly Dictionary<ushort, byte[]> _files = new();
        private readonly byte[] _atr;
        private bool _dfTachoSelected;
        private byte[]? _selectedEf;

        public TachoCard(string folder, byte[]? atr)
        {
            foreach (string path in Directory.GetFiles(folder))
            {
                if (ushort.TryParse(Path.GetFileName(path), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ushort fid))
                {
                    _files[fid] = File.ReadAllBytes(path);
                }
            }
            _atr = atr ?? DefaultAtr;
        }

        public static async Task Main(string[] args)
        {
            var card = new TachoCard(args[0], args.Length > 1 ? Convert.FromHexString(args[1]) : null);
            using var stop = new CancellationTokenSource();
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                stop.Cancel();
            };
            Console.WriteLine($"[TACHO] Carte virtuelle insérée ({card._files.Count} EF), Ctrl+C pour la retirer.");
            await card.RunAsync(stop.Token);
            Console.WriteLine("[TACHO] Carte virtuelle retirée.");
        }

        // vpcd frames each message with a 2-byte big-endian length. A 1-byte message is a control
        // (0 power off, 1 power on, 2 reset, 4 ATR request); a longer one is a command APDU.
        public async Task RunAsync(CancellationToken stop)
        {
            using var client = new TcpClient();
            await client.ConnectAsync("127.0.0.1", 35963, stop);
            using NetworkStream stream = client.GetStream();
            var length = new byte[2];
            try
            {
                while (true)
                {
                    await stream.ReadExactlyAsync(length, stop);
                    var message = new byte[(length[0] << 8) | length[1]];
                    await stream.ReadExactlyAsync(message, stop);
                    byte[]? answer = message.Length == 1 ? Control(message[0]) : Answer(message);
                    if (answer != null)
                    {
                        await stream.WriteAsync(new byte[] { (byte)(answer.Length >> 8), (byte)answer.Length }, stop);
                        await stream.WriteAsync(answer, stop);
                    }
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
            }
        }

        private byte[]? Control(byte code)
        {
            if (code == 4)
            {
                return _atr;
            }
            _dfTachoSelected = false;
            _selectedEf = null;
            return null;
        }

        /// <summary>
        /// Only SELECT and READ BINARY get an answer and CLA is never checked; a real driver card
        /// also answers commands such as GET CHALLENGE and INTERNAL AUTHENTICATE, which get 6D00
        /// here.
        /// </summary>
        private byte[] Answer(byte[] apdu)
        {
            byte ins = apdu[1];
            byte p1 = apdu[2];
            if (ins == 0xA4 && apdu.Length >= 5)
            {
                return Select(p1, apdu.AsSpan(5, Math.Min(apdu[4], apdu.Length - 5)));
            }
            if (ins == 0xB0 && apdu.Length >= 5)
            {
                // A P1 with its top bit set, which ISO 7816-4 reads as a short EF identifier, is
                // taken here as the high byte of the offset.
                return ReadBinary((p1 << 8) | apdu[3], apdu[4] == 0 ? 256 : apdu[4]);
            }
            return new byte[] { 0x6D, 0x00 };
        }

        private byte[] Select(byte p1, ReadOnlySpan<byte> name)
        {
            if (p1 == 0x04 && name.SequenceEqual(DfTachoAid))
            {
                _dfTachoSelected = true;
                _selectedEf = null;
                return new byte[] { 0x90, 0x00 };
            }
            // An EF is found only once DF Tachograph is selected, so EFs a real card keeps under
            // the MF, such as EF ICC, answer 6A82.
            if (p1 == 0x02 && _dfTachoSelected && name.Length == 2 && _files.TryGetValue((ushort)((name[0] << 8) | name[1]), out byte[]? ef))
            {
                _selectedEf = ef;
                return new byte[] { 0x90, 0x00 };
            }
            return new byte[] { 0x6A, 0x82 };
        }

        private byte[] ReadBinary(int offset, int le)
        {
            if (_selectedEf == null)
            {
                return new byte[] { 0x6A, 0x82 };
            }
            if (offset >= _selectedEf.Length)
            {
                return new byte[] { 0x6B, 0x00 };
            }
            int count = Math.Min(le, _selectedEf.Length - offset);
            byte[] status = count < le ? new byte[] { 0x62, 0x82 } : new byte[] { 0x90, 0x00 };
            return [.. _selectedEf.AsSpan(offset, count), .. status];
        }
    }
}
