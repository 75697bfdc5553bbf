/*
 * Builds one byte dump of a driver card through the first PC/SC reader found.
 * ReadDriverCardDumpAsync walks a fixed list of file identifiers. For each one it reselects the
 * tachograph DF with SelectDfTacho, selects the file with SelectEf and reads its whole content
 * with ReadBinaryFile. It then appends a five-byte header from BuildDddHeader followed by the
 * data. Files the card reports as absent, or that read back empty, are skipped instead of failing
 * the dump. Every command in one call goes through the same IsoReader, so the card's current
 * selection carries from one step to the next.
 */
using PCSC;
using PCSC.Iso7816;

public class CardDownloadService
{
  /// <summary>
  /// Files are read in this order and their records appear in the dump in the same order, so this
  /// array sets the output layout.
  /// </summary>
  private static readonly ushort[] DriverCardFileIds = new ushort[]
        {
    0x0501,
    0x0502,
    0x0503,
    0x0504,
    0x0505,
    0x0506,
    0x0507,
    0x0508,
    0x0509,
    0x050A,
    0x050B,
    0x050C,
    0x050D,
    0x050F,
    0x0510,
    0x0511,
    0x0512,
    0x0513,
    0x0514,
    0x0515,
    0x0516,
    0x0517,
    0x0518,
    0x0519,
    0x051A,
    0x051B,
    0x051C,
    0x051D,
    0x051E,
    0x051F,
    0x0520,
    0x0521,
    0x0522,
        };
    /// <summary>
    /// Sent as the data field of the SELECT by DF name in every attempt of SelectDfTacho that
    /// selects the DF.
    /// </summary>
    private static readonly byte[] DfTachoAid =
    {
        0xFF, 0x54, 0x41, 0x43, 0x48, 0x4F // "TACHO"
    };
    /// <summary>
    /// Initial and maximum count of 1, so it works as an async mutex; it is an instance field, so
    /// separate instances do not exclude each other.
    /// </summary>
    private readonly SemaphoreSlim _readLock = new(1, 1);

    public async Task<byte[]> ReadDriverCardDumpAsync()
    {
        // The service is a singleton and the card has one selected file: downloads run one at a time.
        await _readLock.WaitAsync();
        try
        {
            // A new context is opened on each call and disposed when the method ends; being
            // declared before the IsoReader, it is disposed after it.
            using var ctx = ContextFactory.Instance.Establish(SCardScope.System);
            var readers = ctx.GetReaders();
            if (readers == null || readers.Length == 0)
                throw new InvalidOperationException("Aucun lecteur détecté");

            // Only the first reader listed is used; any other connected reader is ignored.
            string readerName = readers[0];

            // mustReleaseContext is false because ctx is owned and disposed by its own using
            // declaration above.
            using var card = new IsoReader(
                context: ctx,
                readerName: readerName,
                shareMode: SCardShareMode.Shared,
                preferredProtocols: SCardProtocol.Any,
                mustReleaseContext: false);

            // Collects header and data records for every file kept; its contents become the return
            // value.
            using var ms = new MemoryStream();

            foreach (ushort fid in DriverCardFileIds)
            {
                Console.WriteLine($"[TACHO] Lecture FID {fid:X4}.");

                // 1) On sélectionne le DF.TACHO comme parent
                SelectDfTacho(card);

                // 2) Sélection du fichier élémentaire (P2=0x0C)
                bool exists = SelectEf(card, fid);
                if (!exists)
                {
                    // On ne fait pas planter tout le dump juste pour ça
                    Console.WriteLine($"[TACHO] EF {fid:X4} absent, on passe au suivant.");
                    continue;
                }

                // 3) Lecture binaire complète avec chunk adaptatif
                byte[] data = ReadBinaryFile(card);

                // 4) Construction de l'entrée (FID + LEN + data)
                if (data.Length == 0)
                {
                    Console.WriteLine($"[TACHO] FID {fid:X4} vide, skip.");
                    continue;
                }

                // For example, FID 0x0501 with 300 bytes of data gives the header 05 01 00 01 2C.
                var header = BuildDddHeader(fid, data.Length);

                ms.Write(header, 0, header.Length);
                ms.Write(data, 0, data.Length);
            }

            // The result is a zero-length array if every file was absent or empty.
            var result = ms.ToArray();
            Console.WriteLine($"[TACHO] Dump généré, taille = {result.Length} octets.");
            return result;
        }
        finally
        {
            // Released in finally so that an exception from any card step does not leave later
            // callers waiting forever.
            _readLock.Release();
        }
    }
    


  /// <summary>
  /// Tries up to four selection sequences and returns at the first whose SW1 is 0x90 or 0x61,
  /// otherwise throws. It runs before every file, so each EF select is made under a freshly
  /// selected DF.
  /// </summary>
  private static void SelectDfTacho(IsoReader card)
    {
        // Local helper that transmits one command and logs its status word before returning the
        // response.
        Response Send(CommandApdu cmd, string label)
        {
            var resp = card.Transmit(cmd);
            Console.WriteLine($"[TACHO] {label} SW={resp.SW1:X2}{resp.SW2:X2}");
            return resp;
        }

        // v1 : 00 A4 04 0C Lc <AID TACHO>
        var apduV1 = new CommandApdu(IsoCase.Case3Short, card.ActiveProtocol)
        {
            CLA = 0x00,
            INS = 0xA4,
            P1 = 0x04,       // select by AID / DF name
            P2 = 0x0C,
            Data = DfTachoAid
        };

        var resp = Send(apduV1, "SELECT DF.TACHO P2=0x0C");
        if (resp.SW1 == 0x90 || resp.SW1 == 0x61)
        {
            return; // OK
        }

        // fallback v1 avec P2=0x00 (FCI)
        var apduV1FallbackP2 = new CommandApdu(IsoCase.Case3Short, card.ActiveProtocol)
        {
            CLA = 0x00,
            INS = 0xA4,
            P1 = 0x04,
            P2 = 0x00,
            Data = DfTachoAid
        };

        resp = Send(apduV1FallbackP2, "SELECT DF.TACHO P2=0x00");
        if (resp.SW1 == 0x90 || resp.SW1 == 0x61)
        {
            return;
        }

        // fallback : "SELECT EF 0002" avant DF.TACHO
        var selectEf0002 = new CommandApdu(IsoCase.Case3Short, card.ActiveProtocol)
        {
            CLA = 0x00,
            INS = 0xA4,
            P1 = 0x02,       // select by identifier
            P2 = 0x0C,
            Data = new byte[] { 0x00, 0x02 }
        };
        // This status is only logged; whether the sequence succeeds depends solely on the DF
        // select that follows.
        Send(selectEf0002, "SELECT EF 0002");

        resp = Send(apduV1, "SELECT DF.TACHO après EF 0002");
        if (resp.SW1 == 0x90 || resp.SW1 == 0x61)
        {
            return;
        }

        // fallback encore : SELECT MF puis DF.TACHO
        var selectMf = new CommandApdu(IsoCase.Case3Short, card.ActiveProtocol)
        {
            CLA = 0x00,
            INS = 0xA4,
            P1 = 0x00,       // select by file id
            P2 = 0x0C,
            Data = new byte[] { 0x3F, 0x00 } // MF
        };
        // As with EF 0002, only the following DF select is checked.
        Send(selectMf, "SELECT MF 3F00");

        resp = Send(apduV1, "SELECT DF.TACHO après MF 3F00");
        if (resp.SW1 == 0x90 || resp.SW1 == 0x61)
        {
            return;
        }

        // resp holds the status of the last attempt, the one made after selecting the MF.
        throw new InvalidOperationException(
            $"SELECT DF.TACHO a échoué (dernière SW={resp.SW1:X2}{resp.SW2:X2})");
    }


    /// <summary>
    /// Returns false only for status 6A82. Any other status that CheckOk does not accept throws,
    /// which aborts the whole dump.
    /// </summary>
    private static bool SelectEf(IsoReader card, ushort fid)
    {
        // Big-endian split, e.g. 0x050A gives 0x05 then 0x0A.
        byte addressMSB = (byte)((fid >> 8) & 0xFF);
        byte addressLSB = (byte)(fid & 0xFF);

        var apdu = new CommandApdu(IsoCase.Case3Short, card.ActiveProtocol)
        {
            CLA = 0x00,
            INS = 0xA4,
            P1 = 0x02,
            P2 = 0x0C,
            Data = new byte[] { addressMSB, addressLSB }
        };

        var resp = card.Transmit(apdu);
        Console.WriteLine($"[TACHO] SELECT EF {fid:X4} SW={resp.SW1:X2}{resp.SW2:X2}");

        // 6A82 = fichier non trouvé
        if (resp.SW1 == 0x6A && resp.SW2 == 0x82)
        {
            Console.WriteLine($"[TACHO] EF {fid:X4} n'existe pas sur cette carte (6A82).");
            return false;
        }

        CheckOk(resp, $"SELECT EF {fid:X4}");
        return true;
    }

    /// <summary>
    /// Reads the currently selected EF from offset 0 and returns every byte gathered before the
    /// card signals the end or a stop status. The offset is carried in P1/P2, so it spans 0 to
    /// 0xFFFF.
    /// </summary>
    private static byte[] ReadBinaryFile(IsoReader card)
    {
        using var ms = new MemoryStream();

        int offset = 0;
        int chunkSize = 0xFF; // on commence par 255 octets / requête, à chaque offset

        while (true)
        {
            // Reached after repeated 6700 replies halve 255 down to 0 (127, 63, 31, 15, 7, 3, 1,
            // 0), or after a 6C reply whose SW2 is 0.
            if (chunkSize <= 0)
                throw new InvalidOperationException($"ChunkSize épuisé pour offset={offset}, impossible de lire le fichier.");

            // For example, offset 510 gives P1 0x01 and P2 0xFE.
            byte P1 = (byte)((offset >> 8) & 0xFF);
            byte P2 = (byte)(offset & 0xFF);

            var apdu = new CommandApdu(IsoCase.Case2Short, card.ActiveProtocol)
            {
                CLA = 0x00,
                INS = 0xB0,
                P1 = P1,
                P2 = P2,
                Le = chunkSize
            };

            var resp = card.Transmit(apdu);
            Console.WriteLine($"[TACHO] READ BINARY off={offset} len={chunkSize} SW={resp.SW1:X2}{resp.SW2:X2}");

            // The offset advances by the bytes actually returned, which may be fewer than
            // requested, and the chunk size goes back to 255. An empty successful reply is the
            // normal end-of-file signal here.
            if (resp.SW1 == 0x90)
            {
                var part = resp.GetData() ?? Array.Empty<byte>();
                if (part.Length == 0)
                    break;

                ms.Write(part, 0, part.Length);
                offset += part.Length;
                chunkSize = 0xFF;
                continue;
            }

            // Treated exactly like success: the data are kept and reading continues.
            if (resp.SW1 == 0x62 && resp.SW2 == 0x81)
            {
                var part = resp.GetData() ?? Array.Empty<byte>();
                Console.WriteLine("[TACHO] READ BINARY: intégrité douteuse (6281) mais données renvoyées.");
                if (part.Length == 0)
                    break;

                ms.Write(part, 0, part.Length);
                offset += part.Length;
                chunkSize = 0xFF;
                continue;
            }

            // Any other 62xx or 63xx status keeps whatever data came back and then ends the file.
            if (resp.SW1 == 0x62 || resp.SW1 == 0x63)
            {
                var part = resp.GetData() ?? Array.Empty<byte>();
                Console.WriteLine($"[TACHO] READ BINARY: warning SW={resp.SW1:X2}{resp.SW2:X2}, on considère fin de fichier.");
                if (part.Length > 0)
                {
                    ms.Write(part, 0, part.Length);
                    offset += part.Length;
                }
                break;
            }

            // Retries the same offset with the length given in SW2.
            if (resp.SW1 == 0x6C)
            {
                chunkSize = resp.SW2;
                Console.WriteLine($"[TACHO] READ BINARY: SW=6Cxx, nouvelle taille suggérée = {chunkSize}.");
                continue;
            }

            // Retries the same offset with half the length, using integer division.
            if (resp.SW1 == 0x67 && resp.SW2 == 0x00)
            {
                chunkSize /= 2;
                Console.WriteLine($"[TACHO] READ BINARY: SW=6700, réduction chunkSize -> {chunkSize}.");
                continue;
            }

            // Stops reading without an exception and keeps the bytes already collected.
            if (resp.SW1 == 0x6B || resp.SW1 == 0x69)
            {
                Console.WriteLine($"[TACHO] READ BINARY: SW={resp.SW1:X2}{resp.SW2:X2}, arrêt lecture.");
                break;
            }

            // Any other status throws, and the exception propagates out of
            // ReadDriverCardDumpAsync, aborting the dump.
            throw new InvalidOperationException(
                $"Erreur READ BINARY (SW={resp.SW1:X2}{resp.SW2:X2}) à offset={offset}, chunk={chunkSize}");
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Both fields are big-endian. A length above 65535 keeps only its low 16 bits; for example,
    /// 70000 is written as 0x11 0x70.
    /// </summary>
    private static byte[] BuildDddHeader(ushort fid, int length)
    {
        // FID sur 2 octets, puis un octet à 0, puis LEN sur 2 octets, puis data.
        byte[] header = new byte[5];
        header[0] = (byte)((fid >> 8) & 0xFF);
        header[1] = (byte)(fid & 0xFF);
        header[2] = 0x00;                      // toujours 0
        header[3] = (byte)((length >> 8) & 0xFF);
        header[4] = (byte)(length & 0xFF);
        return header;
    }

    /// <summary>
    /// SW1 0x90 or 0x61 counts as success whatever SW2 is; anything else throws with the step name
    /// and the status word.
    /// </summary>
    private static void CheckOk(Response resp, string step)
    {
        if (resp.SW1 == 0x90 || resp.SW1 == 0x61)
            return;

        throw new InvalidOperationException($"{step} a échoué (SW={resp.SW1:X2}{resp.SW2:X2})");
    }
}
