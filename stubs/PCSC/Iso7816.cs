// Stand-in for the NuGet package PCSC.Iso7816, which the registry does not serve: only the members
// that the card service calls, sending the APDUs through the PCSC stand-in beside it.
namespace PCSC.Iso7816
{
    public enum IsoCase
    {
        Case2Short,
        Case3Short
    }

    public class CommandApdu
    {
        private readonly IsoCase _isoCase;

        /// <summary>
        /// The protocol argument is dropped here, whereas the PCSC.Iso7816 CommandApdu keeps it in
        /// its Protocol property.
        /// </summary>
        public CommandApdu(IsoCase isoCase, SCardProtocol protocol)
        {
            _isoCase = isoCase;
        }

        public byte CLA { get; set; }
        public byte INS { get; set; }
        public byte P1 { get; set; }
        public byte P2 { get; set; }
        public byte[]? Data { get; set; }
        public int Le { get; set; }

        // ISO 7816-4 short APDUs: case 2 is the header then Le (0 standing for 256), case 3 the
        // header then Lc and the data.
        internal byte[] ToArray()
        {
            byte[] header = { CLA, INS, P1, P2 };
            if (_isoCase == IsoCase.Case2Short)
            {
                return [.. header, (byte)Le];
            }
            byte[] data = Data ?? Array.Empty<byte>();
            return [.. header, (byte)data.Length, .. data];
        }
    }

    public class Response
    {
        private readonly byte[] _raw;

        internal Response(byte[] raw)
        {
            if (raw.Length < 2)
            {
                throw new InvalidOperationException("Réponse APDU sans mot d'état.");
            }
            _raw = raw;
        }

        public byte SW1 => _raw[^2];
        public byte SW2 => _raw[^1];

        public byte[] GetData() => _raw[..^2];
    }

    public class IsoReader : IDisposable
    {
        private readonly SCardContext _context;
        private readonly SCardReader _reader;
        private readonly bool _mustReleaseContext;

        public IsoReader(SCardContext context, string readerName, SCardShareMode shareMode, SCardProtocol preferredProtocols, bool mustReleaseContext)
        {
            _context = context;
            _mustReleaseContext = mustReleaseContext;
            _reader = new SCardReader(context);
            SCardError error = _reader.Connect(readerName, shareMode, preferredProtocols);
            if (error != SCardError.Success)
            {
                throw new InvalidOperationException($"Connexion à la carte du lecteur {readerName} impossible : {error}");
            }
        }

        public SCardProtocol ActiveProtocol => _reader.ActiveProtocol;

        /// <summary>
        /// Each call sends one APDU and hands back the raw answer, whereas the library's IsoReader
        /// follows a 61xx status with GET RESPONSE on its own.
        /// </summary>
        public Response Transmit(CommandApdu command) => new(_reader.Transmit(command.ToArray()));

        public void Dispose()
        {
            _reader.Dispose();
            if (_mustReleaseContext)
            {
                _context.Dispose();
            }
        }
    }
}
