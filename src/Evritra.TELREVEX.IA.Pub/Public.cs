/*
 * Static helpers: constants naming XML nodes, list view column titles and system types; string
 * helpers that read a date or time out of underscore-separated file names, build time-stamped
 * names and pad report text; and a streaming XML lookup. GetOrderByItemNames walks a configured
 * XML file with a forward-only reader, narrowing to a SECTION, then a TABLE, then an ITEM. It uses
 * SkipToEndElement to jump over subtrees that don't match, and GetResource for localized error
 * text. GetResource also resets the calling thread's UI and formatting cultures from configuration
 * each time it runs.
 */
using System;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Reflection;
using System.Resources;
using System.Runtime;
using System.Threading;

namespace Evritra.TELREVEX.IA.Pub
{
    public class Public
    {
        public const string METADATA_NODE_NAME_META = "META";
        public const string METADATA_NODE_NAME_SECTION = "SECTION";
        public const string METADATA_NODE_NAME_TABLE = "TABLE";
        public const string METADATA_NODE_NAME_ITEM = "ITEM";
        public const string METADATA_NODE_NAME_CHK = "CHK";
        public const string METADATA_NODE_NAME_ROW = "ROW";

        public const string PRINT_NODE_NAME_SECTION = "Section";
        public const string PRINT_NODE_NAME_TABLE = "Table";
        public const string PRINT_NODE_NAME_ITEM = "Item";
        public const string PRINT_NODE_NAME_ROW = "Row";

        public const string LEVEL_NODE_NAME_LEVEL = "LEVEL";
        public const string LEVEL_NODE_NAME_SECTION = "SECTION";

        public const string CCD_NODE_NAME_CCD_NAME = "CCD_NAME";
        public const string CCD_NODE_NAME_FILE = "FILE";

        public const string OUTPUT_FILE_ROOT_NODE_NAME = "GATHERED_DATA";
        public const string LISTVIEW_COLUMN_TITLE_FIRST_COLUMN = "";
        public const string LISTVIEW_COLUMN_TITLE_NAME = "Name";
        public const string LISTVIEW_COLUMN_TITLE_VALUE = "Value";
        public const string LISTVIEW_COLUMN_TITLE_BASELINE_VALUE = "Baseline Value";


        public const string SYSTEM_TYPE_THINK = "Think";
        public const string SYSTEM_TYPE_TURIN = "Turin";

        //
        // Summary:
        //     The culture name for zh-CN.
        public const string CULTURE_NAME_ZH_CN = "zh-CN";



        public Public()
        {
        }

        public static string GetCultureName()
        {
            System.String CultureName = System.Threading.Thread.CurrentThread.CurrentCulture.Name.ToString();
            CultureName = CultureName.Replace("-", "_");
            CultureName = CultureName.ToUpper();
            CultureName = "EN_US";
            return CultureName;
        }

        public static string GetFileNameFromPath(string strPath)
        {
            // Backslashes become forward slashes first, so a single split handles both separators;
            // the last piece is the name, or an empty string if the path ends in a separator.
            strPath = strPath.Replace("\\", "/");

            string[] strTexts = strPath.Split('/');
            return strTexts[strTexts.Length - 1];
        }

        public static string GetDateFromPath(string strPath)
        {
            string strFileName;
            string[] strTexts;
            int intYear;
            int intMonth;
            int intDay;
            DateTime dt;

            strFileName = Public.GetFileNameFromPath(strPath);
            strTexts = strFileName.Split('_');
            // The date comes from the second-to-last underscore token, whose first eight
            // characters are read as four year digits, two month digits and two day digits; a name
            // with fewer than two underscore tokens, or a shorter token, throws.
            intYear = Convert.ToInt32(strTexts[strTexts.Length - 2].Substring(0, 4));
            intMonth = Convert.ToInt32(strTexts[strTexts.Length - 2].Substring(4, 2));
            intDay = Convert.ToInt32(strTexts[strTexts.Length - 2].Substring(6, 2));
            // The text is rebuilt as year-month-day and parsed under the current culture, then
            // formatted with that culture's short date pattern.
            dt = Convert.ToDateTime(intYear + "-" + intMonth + "-" + intDay);
            return dt.ToShortDateString();
        }

        public static string GetTimeFromPath(string strPath)
        {
            string strFileName;
            string[] strTexts;
            string strHour;
            string strMinute;
            string strSecond;


            strFileName = Public.GetFileNameFromPath(strPath);
            strTexts = strFileName.Split('_');
            // The time comes from the last underscore token, two digits each for hour, minute and
            // second; the extension is never stripped, so a last token of "093015.xml" yields
            // "09:30:15".
            strHour = strTexts[strTexts.Length - 1].Substring(0, 2);
            strMinute = strTexts[strTexts.Length - 1].Substring(2, 2);
            strSecond = strTexts[strTexts.Length - 1].Substring(4, 2);

            return strHour + ':' + strMinute + ':' + strSecond;
        }

        public static void ShowHelp()
        {

        }

        public static string GetFileName()
        {
            // 文件名规则，10年/月/日/小时/分/秒/-/10内随机数/10内随机数

            StringBuilder sb = new StringBuilder();
            DateTime dt = DateTime.Now;
            // The name is the year's last two digits, then zero-padded month, day, hour, minute
            // and second, a hyphen, and two random digits.
            sb.Append(dt.Year.ToString().Substring(2, 2));
            sb.Append(GetTwoDigitString(dt.Month));
            sb.Append(GetTwoDigitString(dt.Day));
            sb.Append(GetTwoDigitString(dt.Hour));
            sb.Append(GetTwoDigitString(dt.Minute));
            sb.Append(GetTwoDigitString(dt.Second));
            sb.Append("-");

            Random rnd = new System.Random();
            double rndNumber1 = 10.0 * rnd.NextDouble();
            double rndNumber2 = 10.0 * rnd.NextDouble();
            // Each random value lies in [0, 10), so its first character is its integer digit; 3.71
            // gives "3" and 0.42 gives "0".
            string rndString = rndNumber1.ToString().Substring(0, 1) + rndNumber2.ToString().Substring(0, 1);
            sb.Append(rndString);
            return sb.ToString();
        }

        public static string GetTwoDigitString(int intNumber)
        {
            // Values below 10 get a leading zero, so 7 gives "07" and 12 gives "12".
            if (intNumber < 10)
            {
                return "0" + intNumber.ToString();
            }
            else
            {
                return intNumber.ToString();
            }
        }


        public static string ReplaceName(string name)
        {
            // Space, hyphen, slash and both parentheses each become an underscore, so "Disk (C:)"
            // becomes "Disk__C:_".
            return name.Replace(' ', '_').Replace('-', '_').Replace('/', '_').Replace('(', '_').Replace(')', '_');
        }

        //得到输出结果中的空格
        public static string GetBlanks(int intLength)
        {
            // Each indent level adds two spaces, so 3 gives six spaces; zero or a negative count
            // gives an empty string.
            string strBlank = "";

            for (int i = 0; i < intLength; i++)
            {
                strBlank += "  ";
            }

            return strBlank;
        }

        //得到..... Won't be 14 characters,due to all Table Items will be list in text dialog box, hence 39 character may be sufficient.在输出结果中
        public static string GetDots(string strName)
        {
            string strDots = "";

            // Pads a name out to 39 characters, so a 10-character name gets 29 dots; a name of 39
            // or more characters gets none.
            for (int i = 0; i < 39 - strName.Length; i++)
            {
                strDots += ".";
            }

            return strDots;
        }

        public static string GetOrderByItemNames(string strSectionName, string strTableName)
        {
            XmlTextReader reader = null;
            // These hold the reader depth at which the matching SECTION and TABLE were found; zero
            // means not found yet, and together they select which of the three search phases below
            // runs.
            int intParentNode_SECTION = 0; //SECTION
            int intParentNode_TABLE = 0; //TABLE
            string strText = "";
            string strNodeName = "";
            string strEndNodeName = "";
            string strTempString = "";
            int intNodeRowDepth = 0;
            XmlNodeType nType = new XmlNodeType();

            // Localized messages
            System.Resources.ResourceManager resources = GetResource();

            try
            {
                // The file name comes from the OrderByItemFileName application setting.
                reader = new XmlTextReader(System.Configuration.ConfigurationSettings.AppSettings["OrderByItemFileName"]);
                // This first Read consumes the document's first node, so the loop starts from the
                // node after it.
                reader.Read();
                // Only these node types are handled:
                //Element (1) The start of an element.
                //Text (3) The text content of a node.
                //End element (15) Returned when the parser reaches the end of an element in the stream.
                while (reader.Read())
                {
                    // Get node type
                    nType = reader.NodeType;

                    if (!((nType == XmlNodeType.Element) || (nType == XmlNodeType.Text) || (nType == XmlNodeType.EndElement)))
                    {
                        continue;
                    }

                    // If node type is an element (1)
                    if (nType == XmlNodeType.Element)
                    {
                        // Get element name
                        strNodeName = reader.Name.Trim();
                        // The element's first attribute is taken as its name for matching; moving
                        // onto it changes the reader's position, so Depth at the next step is read
                        // from the attribute.
                        if (reader.MoveToFirstAttribute())
                        {
                            strTempString = reader.GetAttribute(0).Trim();
                        }
                    }
                    // Else if node type is text
                    else if (nType == XmlNodeType.Text)
                    {
                        strText = reader.Value;
                    }
                    // Else if node type is endelement
                    else if (nType == XmlNodeType.EndElement)
                    {
                        strEndNodeName = reader.Name;
                    }

                    intNodeRowDepth = reader.Depth;
                    // The node name and attribute persist across text and end nodes, so each check
                    // below sees the most recent element's values.
                    if (intParentNode_SECTION == 0)
                    {
                        if (strNodeName.ToUpper() == METADATA_NODE_NAME_SECTION && strTempString.ToLower() == strSectionName.ToLower())
                        {
                            intParentNode_SECTION = intNodeRowDepth;
                        }
                        else if (strNodeName.ToUpper() == METADATA_NODE_NAME_SECTION && nType == XmlNodeType.Element)
                        {
                            // A SECTION with a different name is skipped whole, so nothing inside
                            // it can match.
                            SkipToEndElement(reader);
                        }

                    }
                    else if (intParentNode_TABLE == 0 && intParentNode_SECTION > 0)
                    {
                        // Reaching the end of the chosen SECTION without a matching TABLE ends the
                        // search with an empty result.
                        if (strEndNodeName.ToUpper() == METADATA_NODE_NAME_SECTION && nType == XmlNodeType.EndElement)
                        {
                            reader.Close();
                            break;
                        }
                        else
                        {
                            // The TABLE must sit directly under the chosen SECTION, one depth
                            // level below it, and its name is compared after trimming and ignoring
                            // case.
                            if (strNodeName.ToUpper() == METADATA_NODE_NAME_TABLE && strTempString.ToLower() == strTableName.Trim().ToLower() && intNodeRowDepth == intParentNode_SECTION + 1)
                            {
                                intParentNode_TABLE = intNodeRowDepth;
                            }
                            else if (strNodeName.ToUpper() == METADATA_NODE_NAME_TABLE && nType == XmlNodeType.Element)
                            {
                                SkipToEndElement(reader);
                            }
                        }
                    }
                    else if (intParentNode_TABLE > 0 && intParentNode_SECTION > 0)
                    {
                        if (strEndNodeName.ToUpper() == METADATA_NODE_NAME_SECTION && nType == XmlNodeType.EndElement)
                        {
                            reader.Close();
                            break;
                        }
                        else
                        {
                            // The first ITEM directly under the chosen TABLE with a non-empty
                            // first attribute is the answer; later items are never examined.
                            if (strNodeName.ToUpper() == METADATA_NODE_NAME_ITEM && intNodeRowDepth == intParentNode_TABLE + 1 && strTempString != "")
                            {
                                return strTempString.Trim();
                            }
                        }
                    }
                }

                reader.Close();

                return "";

            }
            catch (Exception e)
            {
                // Any read or parse failure is reported on the console with the localized MSG_040
                // text, and the method falls through to return an empty string.
                Console.WriteLine(resources.GetString("MSG_040") + e.Message);
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }

            return "";
        }

        /// <summary>
        /// 跳到当前节点的结束处,下一次 Read 才是紧随其后的兄弟节点
        /// </summary>
        private static void SkipToEndElement(XmlReader reader)
        {
            // Returning from an attribute to its element is needed before IsEmptyElement and Depth
            // can describe the element itself.
            reader.MoveToElement();
            // A self-closing element has no end tag, so the reader already stands at its end.
            if (reader.IsEmptyElement) return;
            // Reading until depth returns to the element's own level leaves the reader on the
            // element's end tag, so the caller's next Read reaches the following sibling.
            int intDepth = reader.Depth;
            while (reader.Read() && reader.Depth > intDepth) ;
        }

        private static System.Resources.ResourceManager GetResource()
        {
            string strCulture = System.Configuration.ConfigurationSettings.AppSettings["Culture"];
            // A null or unknown Culture setting makes these constructors throw; on success the
            // thread's UI culture and formatting culture both change for all later code on that
            // thread.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(strCulture);
            Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(strCulture);

            // LoadFrom resolves "Resource.dll" as a relative path, so the lookup depends on the
            // process's current directory.
            Assembly resourceAssembly = Assembly.LoadFrom("Resource.dll");
            return new ResourceManager("Resource.Strings", resourceAssembly);
        }

    }
}
