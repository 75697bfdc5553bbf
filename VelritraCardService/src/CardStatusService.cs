/*
 * Reports whether a reader and a card are present, using the first PC/SC reader, as an anonymous
 * object with snake_case fields. Every path returns the same six fields, with error null only on
 * success. Exceptions are caught and turned into an error result.
 */
using PCSC;

public class CardStatusService
{
    public object GetStatus()
    {
        try
        {
            using var ctx = ContextFactory.Instance.Establish(SCardScope.System);
            var readers = ctx.GetReaders();

            if (readers == null || readers.Length == 0)
            {
                // No reader listed: nothing is connected, so every field except error is false or
                // null.
                return new
                {
                    reader_connected = false,
                    reader = (string?)null,
                    card_present = false,
                    atr = (string?)null,
                    card_id = (string?)null,
                    error = "Aucun lecteur détecté"
                };
            }

            string readerName = readers[0];
            using var reader = new SCardReader(ctx);
            // A failed connect is still reported with reader_connected true and the reader name,
            // together with the PC/SC error code.
            var sc = reader.Connect(readerName, SCardShareMode.Shared, SCardProtocol.Any);

            if (sc != SCardError.Success)
            {
                return new
                {
                    reader_connected = true,
                    reader = readerName,
                    card_present = false,
                    atr = (string?)null,
                    card_id = (string?)null,
                    error = $"Erreur connexion : {sc}"
                };
            }

            // Status supplies the reader names and the ATR used below.
            sc = reader.Status(out string[] names,
                               out SCardState state,
                               out SCardProtocol protocol,
                               out byte[] atrBytes);

            if (sc != SCardError.Success)
            {
                return new
                {
                    reader_connected = true,
                    reader = readerName,
                    card_present = false,
                    atr = (string?)null,
                    card_id = (string?)null,
                    error = $"Erreur status : {sc}"
                };
            }

            // Prefers the name returned by Status, falling back to the listed name when Status
            // returns none.
            string readerActual = names?.Length > 0 ? names[0] : readerName;
            // Card presence is inferred only from a non-empty ATR.
            bool cardPresent = atrBytes != null && atrBytes.Length > 0;
            // BitConverter gives hyphenated hex such as "3B-02", which becomes "3B02".
            string? atrHex = cardPresent ? BitConverter.ToString(atrBytes!).Replace("-", "") : null;

            // Optionnel : construire un card_id stable à partir de l’ATR seulement pour debug
            string? cardId = cardPresent ? "ATR=" + atrHex : null;

            return new
            {
                reader_connected = true,
                reader = readerActual,
                card_present = cardPresent,
                atr = atrHex,
                card_id = cardId,
                error = (string?)null
            };
        }
        catch (Exception ex)
        {
            // Any exception, including one raised while establishing the context, gives
            // reader_connected false even if a reader had been found.
            return new
            {
                reader_connected = false,
                reader = (string?)null,
                card_present = false,
                atr = (string?)null,
                card_id = (string?)null,
                error = ex.Message
            };
        }
    }
}
