// Stand-in for the NuGet package PCSC, which the registry does not serve: only the members that
// the card service calls, doing the real work through pcsc-lite's client library libpcsclite.so.1.
using System.Runtime.InteropServices;
using System.Text;

namespace PCSC
{
    public enum SCardScope
    {
        System = 2
    }

    public enum SCardShareMode
    {
        Shared = 2
    }

    /// <summary>
    /// The library's SCardProtocol also has Unset, Raw and T15; this stub keeps only T0, T1 and
    /// Any.
    /// </summary>
    [Flags]
    public enum SCardProtocol
    {
        T0 = 1,
        T1 = 2,
        Any = T0 | T1
    }

    // pcsc-lite's reader states, as SCardStatus gives them.
    [Flags]
    public enum SCardState
    {
        Unknown = 0x0001,
        Absent = 0x0002,
        Present = 0x0004,
        Swallowed = 0x0008,
        Powered = 0x0010,
        Negotiable = 0x0020,
        Specific = 0x0040
    }

    public enum SCardError : uint
    {
        Success = 0,
        InternalError = 0x80100001,
        Cancelled = 0x80100002,
        InvalidHandle = 0x80100003,
        InvalidParameter = 0x80100004,
        NoMemory = 0x80100006,
        InsufficientBuffer = 0x80100008,
        UnknownReader = 0x80100009,
        Timeout = 0x8010000A,
        SharingViolation = 0x8010000B,
        NoSmartcard = 0x8010000C,
        ProtocolMismatch = 0x8010000F,
        NotReady = 0x80100010,
        InvalidValue = 0x80100011,
        CommError = 0x80100013,
        ReaderUnavailable = 0x80100017,
        NoService = 0x8010001D,
        ServiceStopped = 0x8010001E,
        NoReadersAvailable = 0x8010002E,
        UnresponsiveCard = 0x80100066,
        UnpoweredCard = 0x80100067,
        ResetCard = 0x80100068,
        RemovedCard = 0x80100069
    }

    public sealed class ContextFactory
    {
        public static ContextFactory Instance { get; } = new();

        /// <summary>
        /// A failed call throws InvalidOperationException here, while the PCSC library throws its
        /// own PCSCException types, so handlers written for those won't catch it; GetReaders and
        /// the IsoReader constructor do the same.
        /// </summary>
        public SCardContext Establish(SCardScope scope)
        {
            SCardError error = Native.Check(Native.SCardEstablishContext((nuint)scope, IntPtr.Zero, IntPtr.Zero, out nint handle));
            if (error != SCardError.Success)
            {
                throw new InvalidOperationException($"Connexion au service PC/SC impossible : {error}");
            }
            return new SCardContext(handle);
        }
    }

    public sealed class SCardContext : IDisposable
    {
        internal SCardContext(nint handle)
        {
            Handle = handle;
        }

        internal nint Handle { get; private set; }

        public string[] GetReaders()
        {
            nuint length = 0;
            SCardError error = Native.Check(Native.SCardListReaders(Handle, null, null, ref length));
            if (error == SCardError.Success)
            {
                var buffer = new byte[(int)length];
                error = Native.Check(Native.SCardListReaders(Handle, null, buffer, ref length));
                if (error == SCardError.Success)
                {
                    return Native.SplitMultiString(buffer, (int)length);
                }
            }
            if (error == SCardError.NoReadersAvailable)
            {
                return Array.Empty<string>();
            }
            throw new InvalidOperationException($"Liste des lecteurs impossible : {error}");
        }

        public void Dispose()
        {
            if (Handle != 0)
            {
                Native.SCardReleaseContext(Handle);
                Handle = 0;
            }
        }
    }

    public class SCardReader : IDisposable
    {
        private readonly SCardContext _context;

        public SCardReader(SCardContext context)
        {
            _context = context;
        }

        internal nint CardHandle { get; private set; }

        internal SCardProtocol ActiveProtocol { get; private set; }

        public SCardError Connect(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol)
        {
            SCardError error = Native.Check(Native.SCardConnect(_context.Handle, readerName, (nuint)mode, (nuint)preferredProtocol, out nint card, out nuint protocol));
            if (error == SCardError.Success)
            {
                CardHandle = card;
                ActiveProtocol = (SCardProtocol)protocol;
            }
            return error;
        }

        public SCardError Status(out string[] readerNames, out SCardState state, out SCardProtocol protocol, out byte[] atr)
        {
            var names = new byte[1024];
            var atrBuffer = new byte[33];
            nuint namesLength = (nuint)names.Length;
            nuint atrLength = (nuint)atrBuffer.Length;
            SCardError error = Native.Check(Native.SCardStatus(CardHandle, names, ref namesLength, out nuint rawState, out nuint rawProtocol, atrBuffer, ref atrLength));
            readerNames = error == SCardError.Success ? Native.SplitMultiString(names, (int)namesLength) : Array.Empty<string>();
            state = (SCardState)rawState;
            protocol = (SCardProtocol)rawProtocol;
            atr = error == SCardError.Success ? atrBuffer[..(int)atrLength] : Array.Empty<byte>();
            return error;
        }

        internal byte[] Transmit(byte[] command)
        {
            var sendPci = new Native.IoRequest { Protocol = (nuint)ActiveProtocol, Length = (nuint)Marshal.SizeOf<Native.IoRequest>() };
            var response = new byte[258];
            nuint responseLength = (nuint)response.Length;
            SCardError error = Native.Check(Native.SCardTransmit(CardHandle, ref sendPci, command, (nuint)command.Length, IntPtr.Zero, response, ref responseLength));
            if (error != SCardError.Success)
            {
                throw new InvalidOperationException($"Échange APDU impossible : {error}");
            }
            return response[..(int)responseLength];
        }

        public void Dispose()
        {
            if (CardHandle != 0)
            {
                Native.SCardDisconnect(CardHandle, 0);
                CardHandle = 0;
            }
        }
    }

    // winscard.h of pcsc-lite: on 64-bit Linux DWORD and LONG are 64 bits wide (nuint, nint).
    internal static class Native
    {
        /// <summary>
        /// Only pcsc-lite with 64-bit words is bound here, while the PCSC library chooses between
        /// WinSCard and pcsc-lite, and their word sizes, at run time.
        /// </summary>
        private const string Library = "libpcsclite.so.1";

        [StructLayout(LayoutKind.Sequential)]
        internal struct IoRequest
        {
            public nuint Protocol;
            public nuint Length;
        }

        // A LONG error comes back sign-extended; its low 32 bits are the PC/SC code.
        internal static SCardError Check(nint result) => (SCardError)(uint)result;

        internal static string[] SplitMultiString(byte[] buffer, int length)
        {
            return Encoding.UTF8.GetString(buffer, 0, Math.Min(length, buffer.Length))
                .Split('\0', StringSplitOptions.RemoveEmptyEntries);
        }

        [DllImport(Library)]
        internal static extern nint SCardEstablishContext(nuint scope, IntPtr reserved1, IntPtr reserved2, out nint context);

        [DllImport(Library)]
        internal static extern nint SCardReleaseContext(nint context);

        [DllImport(Library)]
        internal static extern nint SCardListReaders(nint context, byte[]? groups, byte[]? readers, ref nuint readersLength);

        [DllImport(Library, CharSet = CharSet.Ansi)]
        internal static extern nint SCardConnect(nint context, string reader, nuint shareMode, nuint preferredProtocols, out nint card, out nuint activeProtocol);

        [DllImport(Library)]
        internal static extern nint SCardDisconnect(nint card, nuint disposition);

        [DllImport(Library)]
        internal static extern nint SCardStatus(nint card, byte[] readerNames, ref nuint readerNamesLength, out nuint state, out nuint protocol, byte[] atr, ref nuint atrLength);

        [DllImport(Library)]
        internal static extern nint SCardTransmit(nint card, ref IoRequest sendPci, byte[] send, nuint sendLength, IntPtr receivePci, byte[] receive, ref nuint receiveLength);
    }
}
