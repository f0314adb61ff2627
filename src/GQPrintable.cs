/*
 * Decodes quoted-printable text to bytes and then to a string in a given code page, and encodes a
 * string by escaping characters outside 0–126 and the equals sign. DecodeTostr is built on
 * DecodeToBuff. ReadNext and ReadNextTestEol step a shared cursor through a string one character
 * at a time.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Quoted-printable encoding and decoding.
    /// </summary>
    public class GQPrintable
    {
        /// <summary>
        /// With ignoreEol set, CR and LF characters are skipped, so the returned char is the next
        /// non-line-end character, or ' ' with End true.
        /// </summary>
        private static char ReadNextTestEol(string src, bool ignoreEol, ref int cursor, out bool End)
        {
            char cAtom;

            if (ignoreEol)
            {
                do
                {
                    cAtom = ReadNext(src, ref cursor, out End);
                } while (!End && (cAtom == '\n' || cAtom == '\r'));
            }
            else
            {
                cAtom = ReadNext(src, ref cursor, out End);
            }
            
            return cAtom;
        }

        /// <summary>
        /// A cursor below 0 reads index 0; otherwise the cursor is advanced first. Past the end it
        /// returns ' ' with End set.
        /// </summary>
        private static char ReadNext(string src, ref int cursor, out bool End)
        {
            char cAtom = ' ';
            End = false;
            if (cursor < 0)
                cursor = 0;
            else
                cursor++;
            
            if (cursor >= src.Length)
                End = true;
            else
                cAtom = src[cursor];

            return cAtom;
        }

        /// <summary>
        /// Decode Q-Printable
        /// </summary>
        /// <param name="srcstr">Source string</param>
        /// <param name="replaceLineToSpace">Is line letter constant UNDERLINE '_' will be replaced by SPACE character?</param>
        /// <returns>Outpu bytes</returns>
        static public byte[] DecodeToBuff(string srcstr, bool replaceLineToSpace)
        {
            String SourceStr;

            if (replaceLineToSpace)
            {
                // The underscore-to-space swap is done over the whole input before any escape is
                // decoded.
                SourceStr = srcstr.Replace('_', ' ');
            }
            else
            {
                SourceStr = srcstr;
            }

            byte[] BytBuff = null;
            Int32 cursor = 0;

            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                while (cursor < SourceStr.Length)
                {
                    if (SourceStr[cursor] == '=')
                    {
                        String t = "";
                        //nacteme dalsi dve hodnoty
                        cursor++;
                        if (cursor >= SourceStr.Length)
                            break;
                        t += SourceStr[cursor];

                        cursor++;
                        if (cursor >= SourceStr.Length)
                            break;
                        t += SourceStr[cursor];

                        try
                        {
                            // An "=" followed by CRLF gives t = "\r\n", which trims to empty and
                            // is dropped, so soft line breaks vanish. "=3D" gives the byte 0x3D.
                            t = t.Trim();
                            if (t.Length == 2)
                            {
                                // Invalid hex such as "=ZZ" throws inside byte.Parse and is
                                // swallowed, so both characters are dropped. An "=" with fewer
                                // than two characters after it ends decoding.
                                ms.WriteByte(byte.Parse(t, NumberStyles.HexNumber, null));
                            }
                        }
                        catch
                        { }

                    }
                    else
                    {
                        // Plain characters are written as their code. A character above 255 makes
                        // Convert.ToByte throw OverflowException, which is not caught here.
                        ms.WriteByte(System.Convert.ToByte(SourceStr[cursor]));
                    }
                    cursor++;
                    if (cursor >= SourceStr.Length)
                        break;
                }

                ms.Seek(0, System.IO.SeekOrigin.Begin);
                BytBuff = new byte[ms.Length];
                ms.Read(BytBuff, 0, (int)ms.Length);
            }

            return BytBuff;
        }

        /// <summary>
        /// An empty code page or "UNKNOWN" decodes as ASCII, and so does any name that
        /// Encoding.GetEncoding rejects. A null CodePage throws on .Length.
        /// </summary>
        static public string DecodeTostr(string strtodecode, string CodePage, bool replaceLineToSpace)
        {
            byte[] outBuff = DecodeToBuff(strtodecode, replaceLineToSpace);
            if (CodePage.Length == 0)
            {
                return System.Text.Encoding.ASCII.GetString(outBuff);
            }
            else if (CodePage.Trim().ToUpper() == "UNKNOWN")
            {
                return System.Text.Encoding.ASCII.GetString(outBuff);
            }
            else
            {
                try
                {
                    return Encoding.GetEncoding(CodePage).GetString(outBuff);
                }
                catch
                {
                    return System.Text.Encoding.ASCII.GetString(outBuff);
                }
            }
        }

        static public string Encode(string source, string replaceEqualSign)
        {
            string sEqualSign = "=";
            StringBuilder sbEncoded = new StringBuilder(String.Empty);
            StringBuilder sbPlain = new StringBuilder();
            int i;

            // Characters 0 to 126 but '=' are copied as they are; '=', DEL and everything above
            // are escaped.
            for (i = 0; i < 127; i++)
            {
                sbPlain.Append(Convert.ToChar(i));
            }

            string plainText = sbPlain.ToString();

            foreach (char c in source)
            {
                int j = plainText.LastIndexOf(c);
                
                if (j > -1 && c != '=')
                {
                    sbEncoded.Append(c);
                }
                else
                {
                    // The code is written in lower-case hex without padding, and the "=" prefix is
                    // then replaced with replaceEqualSign. For example, '=' (61) gives "=3d", or
                    // "%3d" with "%"; 'é' (233) gives "=e9".
                    string sEscaped = String.Format("{0}{1}", sEqualSign, Convert.ToString((int)c, 16)).Replace(sEqualSign, replaceEqualSign);

                    sbEncoded.Append(sEscaped);
                }
            }

            return sbEncoded.ToString();
        } // Encode
    }
}
