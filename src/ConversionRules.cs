/*
 * Converts between integers and big-endian byte arrays and reads length-prefixed UTF-8 strings, so
 * multi-byte values are laid out most significant byte first.
 */
using System.Text;

public static class ConversionRules
{
    public static byte[] LongToBytes(long l)
    {
        byte[] result = new byte[8];

        // Fills from the last index backward, taking the low byte each time. Example: 258 gives 00
        // 00 00 00 00 00 01 02. The shift is arithmetic, so -1 gives eight FF bytes.
        for (int i = 7; i >= 0; i--)
        {
            result[i] = (byte)(l & 0xFF);
            l >>= 8;
        }
        return result;
    }

    public static long BytesToLong(byte[] b)
    {
        long result = 0;

        // Reads only the first 8 bytes, shifting each one in from the right; this reverses
        // LongToBytes.
        for (int i = 0; i < 8; i++)
        {
            result <<= 8;
            result |= (byte)(b[i] & (0xFF));
        }
        return result;
    }

    public static byte[] IntToBytes(int l)
    {
        byte[] result = new byte[4];

        for (int i = 3; i >= 0; i--)
        {
            result[i] = (byte)(l & 0xFF);
            l >>= 8;
        }
        return result;
    }

    public static int BytesToInt(byte[] b)
    {
        int result = 0;

        for (int i = 0; i < 4; i++)
        {
            result <<= 8;
            result |= (byte)(b[i] & (0xFF));
        }
        return result;
    }

    public static byte[] ShortToBytes(short l)
    {
        byte[] result = new byte[2];

        for (int i = 1; i >= 0; i--)
        {
            result[i] = (byte)(l & 0xFF);
            l >>= 8;
        }

        return result;
    }

    public static short BytesToShort(byte[] b)
    {
        short result = 0;

        for (int i = 0; i < 2; i++)
        {
            result <<= 8;
            // The & 0xFF keeps each byte unsigned before it is ORed in, and the compound shift
            // truncates the result back to 16 bits.
            result |= (short)(b[i] & (0xFF));
        }
        return result;
    }

    public static int GetIntFromBytes(byte[] arrBytes, int offset)
    {
        byte[] b = new byte[4];

        for (int i = 0; i < b.Length; i++)
        {
            b[i] = arrBytes[i + offset];
        }

        return ConversionRules.BytesToInt(b);
    }

    public static short GetShortFromBytes(byte[] arrBytes, int offset)
    {
        byte[] b = new byte[2];

        for (int i = 0; i < b.Length; i++)
        {
            b[i] = arrBytes[i + offset];
        }

        return ConversionRules.BytesToShort(b);
    }

    /// <summary>
    /// Copies 8 bytes starting at offset and decodes them big-endian, so offset plus 8 must lie
    /// within the array.
    /// </summary>
    public static long GetLongFromBytes(byte[] arrBytes, int offset)
    {
        byte[] b = new byte[8];

        for (int i = 0; i < b.Length; i++)
        {
            b[i] = arrBytes[i + offset];
        }
        return ConversionRules.BytesToLong(b);
    }

    //format: first byte - size of bytes, rest - string data;
    public static string GetShortStringFromBytes(byte[] arrBytes, ref int offset)
    {
        // Example: bytes 03 61 62 63 read at offset 0 return "abc" and leave offset at 4. A single
        // length byte caps a string at 255 bytes.
        byte len = arrBytes[offset]; //read first byte - get length of description
        offset += 1;

        byte[] descrBytes = new byte[len];
        for (int i = 0; i < len; i++)
        {
            descrBytes[i] = arrBytes[i + offset];
        }

        offset += len;
        return Encoding.UTF8.GetString(descrBytes);
    }
}
