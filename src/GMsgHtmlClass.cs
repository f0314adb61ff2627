/*
 * Builds fixed HTML 4.0 pages by joining constant fragments. GetHtmlContent turns four
 * dictionaries into name/value tables. Each table follows a section delimiter row, and all of them
 * sit inside one main table. Message wraps a single text in one delimiter row. Keys and values
 * pass through WebUtility.HtmlEncode, but section titles and the Message text are inserted without
 * encoding.
 */
using System.Collections.Generic;
using System.Net;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Spolecne HTML pro vsude.
    /// </summary>
    public class GMsgHtmlClass
    {

        #region ***   CONST   ***
        //************************************************************************
        //
        // HTML
        //
        //************************************************************************
        // POZOR!!!!! Nemellat nikdy, je to velmi mozny zdroj problemu!
        // Se vsemi leading spaces !!!!!!!!!!! Hlavne nepridat prefix GResource.GetResourceText !!

        private const string C_DOCUMENTTAG = "<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.0 Transitional//EN\">";
        /// <summary>
        /// The style classes defined here are the ones used by TableRowSectionDelimiter and
        /// TableRowParameters.
        /// </summary>
        private const string C_HTML_FULLHEADS = "<head><title></title>" +
            "<style type=\"text/css\">" +
            ".styleSectionDelimiter{background-color: #000088;color: #FFFFFF;font-size:medium;}" +
            ".styleHdrName{background-color: #EEEEEE;width: 80px;text-align: right;font-family:Tahoma;font-size:x-small;font-weight: bold;color: #000088;}" +
            ".styleHdrValue{text-align:left;font-family:Tahoma;font-size:x-small;}" +
            "</style>" +
            "</head>";
        private const string C_HTML_BEGIN = "<html>";
        private const string C_BODY_BEGIN = "<body>";
        private const string C_TABLE_BEGIN = "<table>";
        private const string C_TABLE_ROW_BEGIN = "<tr>";
        private const string C_TABLE_COLUMN_BEGIN = "<td>";
        private const string C_HTML_END = "</html>";
        private const string C_BODY_END = "</body>";
        private const string C_TABLE_END = "</table>";
        private const string C_TABLE_ROW_END = "</tr>";
        private const string C_TABLE_COLUMN_END = "</td>";

        private const string C_TABLE_MAINBEGIN = "<table style=\"width:100%; font-family: Tahoma; font-size: small;\">";
        private const string C_TABLE_PARAMBEGIN = "<table style=\"width:100%;\">";

        /// <summary>
        /// Used only as the separator between entries of the body section.
        /// </summary>
        private const string C_TABLE_ROWANDHR = "<tr><td><hr/></td><td><hr/></td></tr>";

        /// <summary>
        /// Inserts strtext without encoding, as a one-cell row in the section style.
        /// </summary>
        private static string TableRowSectionDelimiter(string strtext)
        {
            return "<tr class=\"styleSectionDelimiter\"> " +
            "<td>" + strtext + "</td> " +
            "</tr>";
        }
        /// <summary>
        /// Both cells are encoded, so a name such as "a&lt;b" appears as "a&amp;lt;b".
        /// </summary>
        private static string TableRowParameters(string name, string value)
        {
            return "<tr><td class=\"styleHdrName\">" + WebUtility.HtmlEncode(name) + "</td><td class=\"styleHdrValue\">" + WebUtility.HtmlEncode(value) + "</td></tr>";
        }

        #endregion

        /// <summary>
        /// All four dictionaries must be non-null, because GenerateParamsTable enumerates their
        /// keys. Rows appear in the dictionary's enumeration order.
        /// </summary>
        public static string GetHtmlContent(Dictionary<string, string> Headers, Dictionary<string, string> Attaches, Dictionary<string, string> Security, Dictionary<string, string> Bodys)
        {

            string strheaders = GenerateParamsTable(Headers, "");
            string strattachms = GenerateParamsTable(Attaches, "");
            string strsecurity = GenerateParamsTable(Security, "");
            string strbodys = GenerateParamsTable(Bodys, C_TABLE_ROWANDHR);


            // The page opens with the doctype, html, head and body, then the main table that holds
            // all four sections.
            string HTMLOUT = C_DOCUMENTTAG + C_HTML_BEGIN + C_HTML_FULLHEADS + C_BODY_BEGIN;
            HTMLOUT += C_TABLE_MAINBEGIN;

            HTMLOUT += TableRowSectionDelimiter("Zpráva");
            HTMLOUT += strheaders;

            HTMLOUT += TableRowSectionDelimiter("Přílohy");
            HTMLOUT += strattachms;

            HTMLOUT += TableRowSectionDelimiter("Zabezpečení");
            HTMLOUT += strsecurity;

            HTMLOUT += TableRowSectionDelimiter("Textové oddíly");
            HTMLOUT += strbodys;

            HTMLOUT += C_TABLE_END + C_BODY_END + C_HTML_END;
            return HTMLOUT;
        }
        public static string Message(string strmessage)
        {
            string HTMLOUT = C_DOCUMENTTAG + C_HTML_BEGIN + C_HTML_FULLHEADS + C_BODY_BEGIN;
            HTMLOUT += C_TABLE_MAINBEGIN;
            HTMLOUT += TableRowSectionDelimiter(strmessage);
            HTMLOUT += C_TABLE_END + C_BODY_END + C_HTML_END;
            return HTMLOUT;
        }

        /// <summary>
        /// Each dictionary becomes a nested table inside one row and cell of the main table. The
        /// separator goes before every entry except the first, so three bodies give two hr rows. An
        /// empty dictionary still produces the wrapping row, holding an empty inner table.
        /// </summary>
        private static string GenerateParamsTable(Dictionary<string, string> prms, string rowseparator)
        {
            bool first = true;
            string strheaders = C_TABLE_ROW_BEGIN + C_TABLE_COLUMN_BEGIN + C_TABLE_PARAMBEGIN;
            foreach (string key in prms.Keys)
            {
                if (!first)
                {
                    strheaders += rowseparator;
                }
                // A null value is shown as an empty cell.
                strheaders += TableRowParameters(key, prms[key] == null ? "" : prms[key]);
                first = false;
            }
            // Closing order is the reverse of the opening: inner table, then cell, then row.
            strheaders += C_TABLE_END + C_TABLE_COLUMN_END + C_TABLE_ROW_END;
            return strheaders;
        }
    }
}
