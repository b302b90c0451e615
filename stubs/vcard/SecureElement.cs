// Part of the virtual secure element (stand-in for the tax authority's smart card): the applet.
// Commands (CLA 88 after SELECT of A000000748464A492D546178436F7265) and their replies, as
// ZenvoZa reads them; every reply ends in SW1SW2:
//  11 verify PIN: one byte per digit; 9000, 6302 wrong, 6303 not 4 digits, 6310 blocked (the
//     wrong PIN that uses the last try, and every PIN after it). Tries left survive restarts
//     in pin-tries-left; removing that file unblocks the card.
//  04 card certificate (DER).  07 tax authority public key: modulus (256) then exponent (3).
//  14 amount status: sum signed since the last audit, limit (7 bytes each, 1/10000 units).
//  09 version: major, minor, patch (4 bytes each).
//  13 sign invoice (PIN verified since SELECT, else 6982; 6A84 when the sum reached the
//     limit). Request: time 8, PIB 20, buyer 20, invoice type 1, transaction type 1, amount 7,
//     tax count n 1, n x (category 1, amount 7). Reply: time 8, PIB 20, buyer 20, invoice
//     type 1, transaction type 1, amount 7, counter of this invoice and transaction type 4,
//     total counter 4, internal data 256 (RSA PKCS#1 v1.5 to the tax authority key of:
//     invoice type, transaction type, amount, the two counters, sum, n, taxes), signature 256
//     (card key, RSA PKCS#1 v1.5 SHA-256 over the 321 bytes before it).
//  21 start audit: 512 bytes, A || S: A (256) is RSA PKCS#1 v1.5 to the tax authority key of
//     time 8, serial 20 (ASCII, zero padded), sum 7, limit 7, total counter 4, nonce 16; S is
//     the card key's signature (PKCS#1 v1.5 SHA-256) over A. A new start replaces the last.
//  20 proof of audit (256 bytes): the tax authority's signature (PKCS#1 v1.5 SHA-256) over
//     the 512 bytes of the started audit. 9000 resets the sum; 6306 no audit started; 6A80
//     the proof is not for the audit started last.
//  40 directive (512 bytes, D || signature of D by the tax authority key as above): ends the
//     started audit like a proof; 9000, 6306, 6A80 the same way.
// Counters, sum and the started audit are kept in vcard-state.json.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VCard;

public class SecureElement
{
    static readonly byte[] Aid = Convert.FromHexString("A000000748464A492D546178436F7265");

    class CardState
    {
        public Dictionary<string, int> TypeCounters { get; set; } = new();
        public int TotalCounter { get; set; }
        public long AuditSum { get; set; }
        public string StartedAudit { get; set; }
    }

    readonly Settings settings;
    readonly CardFiles files;
    readonly string statePath;
    readonly string triesPath;
    readonly CardState state;
    bool selected;
    bool pinVerified;

    public SecureElement(Settings settings, CardFiles files, string stateDir)
    {
        this.settings = settings;
        this.files = files;
        statePath = Path.Combine(stateDir, "vcard-state.json");
        triesPath = Path.Combine(stateDir, "pin-tries-left");
        state = File.Exists(statePath) ? JsonSerializer.Deserialize<CardState>(File.ReadAllText(statePath)) : new CardState();
    }

    long Limit => (long)(settings.AmountLimit * 10000);

    /// <summary>Answers one vpcd frame; null where vpcd expects no answer.</summary>
    public byte[] Process(byte[] frame)
    {
        if (frame.Length == 1)
        {
            // vpcd also asks for the ATR to see that the card is present; power off, power on
            // and reset end the applet session.
            if (frame[0] == 4)
            {
                return Atr();
            }
            selected = false;
            pinVerified = false;
            return null;
        }
        try
        {
            return Command(frame);
        }
        catch (Exception ex)
        {
            Console.WriteLine("vcard: " + ex.Message);
            return Sw(0x6F00);
        }
    }

    /// <summary>Direct convention, T=1 only, historical bytes "ZenvoSE", TCK.</summary>
    static byte[] Atr()
    {
        byte[] history = Encoding.ASCII.GetBytes("ZenvoSE");
        var atr = new List<byte> { 0x3B, (byte)(0x80 | history.Length), 0x01 };
        atr.AddRange(history);
        byte tck = 0;
        for (int i = 1; i < atr.Count; i++)
        {
            tck ^= atr[i];
        }
        atr.Add(tck);
        return atr.ToArray();
    }

    byte[] Command(byte[] apdu)
    {
        if (apdu.Length < 4)
        {
            return Sw(0x6700);
        }
        byte[] data = Body(apdu);
        if (apdu[0] == 0x00 && apdu[1] == 0xA4)
        {
            selected = data != null && data.AsSpan().SequenceEqual(Aid);
            pinVerified = false;
            return Sw(selected ? 0x9000 : 0x6A82);
        }
        if (apdu[0] != 0x88)
        {
            return Sw(0x6E00);
        }
        if (!selected)
        {
            return Sw(0x6985);
        }
        switch (apdu[1])
        {
            case 0x11: return VerifyPin(apdu.AsSpan(5).ToArray());
            case 0x04: return Reply(files.Certificate);
            case 0x07:
                RSAParameters ta = files.TaxAuthority.ExportParameters(false);
                return Reply(ta.Modulus, ta.Exponent);
            case 0x14: return Reply(BigEndian(state.AuditSum, 7), BigEndian(Limit, 7));
            case 0x09: return Reply(settings.Version.Split('.').Select(v => BigEndian(int.Parse(v), 4)).ToArray());
            case 0x13: return Sign(data);
            case 0x21: return StartAudit();
            case 0x20:
            case 0x40: return EndAudit(apdu[1], data);
            default: return Sw(0x6D00);
        }
    }

    /// <summary>Command data for short and extended Lc; null when there is none.</summary>
    static byte[] Body(byte[] apdu)
    {
        if (apdu.Length <= 5 || (apdu.Length == 7 && apdu[4] == 0))
        {
            return null;
        }
        int lc = apdu[4];
        int start = 5;
        if (lc == 0)
        {
            lc = (apdu[5] << 8) | apdu[6];
            start = 7;
        }
        if (start + lc > apdu.Length)
        {
            return null;
        }
        return apdu.AsSpan(start, lc).ToArray();
    }

    byte[] VerifyPin(byte[] digits)
    {
        int left = File.Exists(triesPath) ? int.Parse(File.ReadAllText(triesPath)) : settings.PinTries;
        if (left <= 0)
        {
            return Sw(0x6310);
        }
        if (digits.Length != 4)
        {
            return Sw(0x6303);
        }
        string pin = new string(digits.Select(d => (char)('0' + d)).ToArray());
        if (pin == settings.Pin)
        {
            File.WriteAllText(triesPath, settings.PinTries.ToString());
            pinVerified = true;
            return Sw(0x9000);
        }
        pinVerified = false;
        left--;
        File.WriteAllText(triesPath, left.ToString());
        return Sw(left == 0 ? 0x6310 : 0x6302);
    }

    byte[] Sign(byte[] request)
    {
        if (!pinVerified)
        {
            return Sw(0x6982);
        }
        if (request == null || request.Length < 58 || request.Length != 58 + 8 * request[57])
        {
            return Sw(0x6700);
        }
        if (state.AuditSum >= Limit)
        {
            return Sw(0x6A84);
        }
        int invoiceType = request[48];
        int transactionType = request[49];
        long amount = ReadBigEndian(request, 50, 7);

        string key = invoiceType + "-" + transactionType;
        state.TypeCounters[key] = state.TypeCounters.GetValueOrDefault(key) + 1;
        state.TotalCounter++;
        state.AuditSum += amount;
        Save();

        byte[] counters = [.. BigEndian(state.TypeCounters[key], 4), .. BigEndian(state.TotalCounter, 4)];
        byte[] inside = [.. request.AsSpan(48, 9), .. counters, .. BigEndian(state.AuditSum, 7), .. request.AsSpan(57)];
        byte[] signed = [.. request.AsSpan(0, 57), .. counters, .. files.TaxAuthority.Encrypt(inside, RSAEncryptionPadding.Pkcs1)];
        return Reply(signed, files.CardKey.SignData(signed, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    byte[] StartAudit()
    {
        byte[] serial = new byte[20];
        Encoding.ASCII.GetBytes(settings.Serial).CopyTo(serial, 0);
        byte[] audit = [.. BigEndian(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), 8), .. serial,
            .. BigEndian(state.AuditSum, 7), .. BigEndian(Limit, 7), .. BigEndian(state.TotalCounter, 4), .. RandomNumberGenerator.GetBytes(16)];
        byte[] encrypted = files.TaxAuthority.Encrypt(audit, RSAEncryptionPadding.Pkcs1);
        byte[] request = [.. encrypted, .. files.CardKey.SignData(encrypted, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)];
        state.StartedAudit = Convert.ToBase64String(request);
        Save();
        return Reply(request);
    }

    byte[] EndAudit(byte ins, byte[] data)
    {
        if (state.StartedAudit == null)
        {
            return Sw(0x6306);
        }
        if (data == null)
        {
            return Sw(0x6A80);
        }
        byte[] signedData = ins == 0x20 ? Convert.FromBase64String(state.StartedAudit) : data.AsSpan(0, Math.Min(256, data.Length)).ToArray();
        byte[] signature = ins == 0x20 ? data : data.AsSpan(signedData.Length).ToArray();
        if (!files.TaxAuthority.VerifyData(signedData, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            return Sw(0x6A80);
        }
        state.AuditSum = 0;
        state.StartedAudit = null;
        Save();
        return Sw(0x9000);
    }

    void Save()
    {
        File.WriteAllText(statePath, JsonSerializer.Serialize(state));
    }

    static byte[] Reply(params byte[][] parts)
    {
        return [.. parts.SelectMany(p => p), 0x90, 0x00];
    }

    static byte[] Sw(int sw)
    {
        return [(byte)(sw >> 8), (byte)sw];
    }

    static byte[] BigEndian(long value, int length)
    {
        byte[] bytes = new byte[length];
        for (int i = length - 1; i >= 0; i--, value >>= 8)
        {
            bytes[i] = (byte)value;
        }
        return bytes;
    }

    static long ReadBigEndian(byte[] data, int offset, int length)
    {
        long value = 0;
        for (int i = 0; i < length; i++)
        {
            value = (value << 8) | data[offset + i];
        }
        return value;
    }
}
