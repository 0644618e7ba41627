/*
 * Static helpers that read a named DataRow column and return a typed value, using a default when
 * the cell is null, DBNull or only whitespace. The string readers also escape XML characters so
 * their output can go into markup. The class also deserializes SABIS JSON auth and error bodies
 * for HttpClientHelper, and formats an Oracle-style XML error list.
 */
using Pragma32ToSABIS.Model;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Pragma32ToSABIS
{
    public static class Helpers
    {
        /// <summary>
        /// Uses default System.Text.Json options, so JSON property names must match the
        /// ErrorDetails members exactly, including case. Malformed JSON throws JsonException.
        /// </summary>
        public static List<ErrorDetails>? GetErrMsgDetails(string jsonContent)
        {
            return JsonSerializer.Deserialize<List<ErrorDetails>>(jsonContent);
        }

        public static TokenData? GetTokenData(string jsonContent)
        {
            return JsonSerializer.Deserialize<TokenData>(jsonContent);
        }
        /// <summary>
        /// An empty cell gives "0". Boolean.Parse accepts only "True" or "False" in any case, so a
        /// cell holding "1" throws FormatException.
        /// </summary>
        public static string ExtractBooleanStringFromDataRow(System.Data.DataRow dr, string fieldName)
        {
            string retVal = "";
            bool isTrue = false;
            if (dr[fieldName] != null && dr[fieldName] != DBNull.Value && dr[fieldName].ToString().Trim() != "")
                isTrue = Boolean.Parse(dr[fieldName].ToString().Trim());

            if (isTrue)
                retVal = "1";
            else
                retVal = "0";

            return retVal;
        }

        public static bool ExtractBooleanFromDataRow(System.Data.DataRow dr, string fieldName)
        {
            bool retVal = false;
            if (dr[fieldName] != null && dr[fieldName] != DBNull.Value && dr[fieldName].ToString().Trim() != "")
            {
                retVal = Boolean.Parse(dr[fieldName].ToString().Trim());
            }

            return retVal;
        }

        /// <summary>
        /// Returns the trimmed text unparsed, with commas turned into dots: "12,50" becomes
        /// "12.50". An empty cell gives "".
        /// </summary>
        public static string ExtractDecimalStringFromDataRow(System.Data.DataRow dr, string fieldName)
        {
            string retVal = "";
            if (dr[fieldName] != null && dr[fieldName] != DBNull.Value && dr[fieldName].ToString().Trim() != "")
                retVal = dr[fieldName].ToString().Trim();

            retVal = retVal.Replace(',', '.');

            return retVal;
        }

        /// <summary>
        /// Decimal.Parse uses the current culture's decimal separator, unlike the string variant
        /// above, which normalises to a dot. An empty cell gives 0.
        /// </summary>
        public static decimal ExtractDecimalFromDataRow(System.Data.DataRow dr, string fieldName)
        {
            decimal retVal = 0;
            if (dr[fieldName] != null && dr[fieldName] != DBNull.Value && dr[fieldName].ToString().Trim() != "")
                retVal = Decimal.Parse(dr[fieldName].ToString().Trim());

            return retVal;
        }
        /// <summary>
        /// Returns null rather than 0 for an empty cell, so callers can tell a missing value from a
        /// real zero.
        /// </summary>
        public static Decimal? ExtractNullableDecimalFromDataRow(System.Data.DataRow dr, string fieldName)
        {
            Decimal? retVal = null;
            if (dr[fieldName] != null && dr[fieldName] != DBNull.Value && dr[fieldName].ToString().Trim() != "")
                retVal = Decimal.Parse(dr[fieldName].ToString().Trim());

            return retVal;
        }

        /// <summary>
        /// The ampersand is replaced first. If it came later, the "&amp;" inside the entities added
        /// here would be escaped again, and "&lt;" would end up as "&amp;amp;lt;".
        /// </summary>
        public static string EliminateSpecialChar(string value)
        {
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }


        public static string ExtractStringFromDataRow(System.Data.DataRow dr, string fieldName)
        {
            string retVal = "";
            if (dr[fieldName] != null && dr[fieldName] != DBNull.Value && dr[fieldName].ToString().Trim() != "")
                retVal = EliminateSpecialChar(dr[fieldName].ToString().Trim());

            return retVal;
        }

        /// <summary>
        /// Only null or DBNull give null. A whitespace-only cell passes the check and returns "",
        /// unlike the non-nullable variant, whose check also excludes empty text.
        /// </summary>
        public static string? ExtractNullableStringFromDataRow(System.Data.DataRow dr, string fieldName)
        {
            string? retVal = null;
            if (dr[fieldName] != null && dr[fieldName] != DBNull.Value)
                retVal = EliminateSpecialChar(dr[fieldName].ToString().Trim());

            return retVal;
        }

        /// <summary>
        /// The fallback date is parsed from a literal and marks an empty cell. Non-empty text is
        /// parsed with the current culture.
        /// </summary>
        public static DateTime ExtractDateFromDataRow(System.Data.DataRow dr, string fieldName)
        {
            DateTime retVal = DateTime.Parse("1900.01.01");
            if (dr[fieldName] != null && dr[fieldName] != DBNull.Value && dr[fieldName].ToString().Trim() != "")
                retVal = DateTime.Parse(dr[fieldName].ToString().Trim());

            return retVal;
        }

        public static DateTime? ExtractNullableDateFromDataRow(System.Data.DataRow dr, string fieldName)
        {

            DateTime? retVal = null;
            if (dr[fieldName] != null && dr[fieldName] != DBNull.Value && dr[fieldName].ToString().Trim() != "")
                retVal = DateTime.Parse(dr[fieldName].ToString().Trim());

            return retVal;
        }

        /// <summary>
        /// True only when the cell holds non-whitespace text. This is the same test the Extract
        /// helpers use to pick their default.
        /// </summary>
        public static bool DataRowFieldIsNotEmpty(System.Data.DataRow dr, string fieldName)
        {
            bool retVal = false;

            if (dr[fieldName] != null && dr[fieldName] != DBNull.Value && dr[fieldName].ToString().Trim() != "")
                retVal = true;

            return retVal;
        }

        /// <summary>
        /// Convert.ToInt32 on text throws FormatException for input such as "12.0", and
        /// OverflowException past the Int32 range.
        /// </summary>
        public static Int32 ExtractInt32FromDataRow(System.Data.DataRow dr, string fieldName)
        {
            Int32 retVal = 0;
            if (dr[fieldName] != null && dr[fieldName] != DBNull.Value && dr[fieldName].ToString().Trim() != "")
            {
                retVal = Convert.ToInt32(dr[fieldName].ToString().Trim());
            }

            return retVal;
        }

        public static Int64 ExtractLongFromDataRow(System.Data.DataRow dr, string fieldName)
        {
            Int64 retVal = 0;
            if (dr[fieldName] != null && dr[fieldName] != DBNull.Value && dr[fieldName].ToString().Trim() != "")
            {
                retVal = Convert.ToInt64(dr[fieldName].ToString().Trim());
            }

            return retVal;
        }

        /// <summary>
        /// Copies the element into a new document, so ChildNodes[0] is the element itself. Each of
        /// its children must contain ErrorNumber and Message nodes, and each yields a line "number
        /// - message". A null elm leaves the document empty, so the loop throws on the missing
        /// root.
        /// </summary>
        public static string ParseOracleErrors(System.Xml.XmlElement? elm)
        {
            string retVal = "";
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            if (elm != null)
                xmlDoc.LoadXml(elm.OuterXml);

            foreach (System.Xml.XmlNode e in xmlDoc.ChildNodes[0].ChildNodes)
            {
                string errNr = e["ErrorNumber"].InnerText;
                string errMsg = e["Message"].InnerText;
                retVal += errNr + " - " + errMsg + System.Environment.NewLine;
            }

            return retVal;
        }
    }
}
