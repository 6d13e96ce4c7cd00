/*
 * Tests static helpers from Public. GetOrderByItemNames reads OrderByItem.xml from the working
 * directory and returns the first ITEM name of a TABLE inside a SECTION, or "" when anything is
 * missing. The first test saves and restores the thread cultures and the console writer and
 * deletes the file in finally, because the call changes the UI culture and writes a message when
 * the file is absent. The second test checks path parsing, generated file names and padding or
 * formatting helpers on fixed inputs.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Evritra.TELREVEX.IA.Pub;
using Xunit;

namespace pub.Tests
{
    public class PublicTests
    {
        /// <summary>
        /// Stock also has an Orders table, so the lookup must stay inside the requested section.
        /// Sales/Orders lists dDate before cCode.
        /// </summary>
        private const string strXml = @"<?xml version=""1.0"" encoding=""utf-8""?>
<META>
  <SECTION name=""Stock"">
    <TABLE name=""Orders""><ITEM name=""cWrong"" /></TABLE>
  </SECTION>
  <SECTION name=""Sales"">
    <TABLE name=""Items"">
      <ITEM name=""cInvCode"" />
    </TABLE>
    <TABLE name=""Orders"">
      <ITEM name=""dDate"" />
      <ITEM name=""cCode"" />
    </TABLE>
  </SECTION>
</META>";

        [Fact]
        public void GetOrderByItemNames_reads_the_first_item_of_a_table()
        {
            // Kept so they can be restored, since the call switches the UI culture to zh-CN.
            CultureInfo ciOld = Thread.CurrentThread.CurrentCulture, ciUiOld = Thread.CurrentThread.CurrentUICulture;
            TextWriter twOld = Console.Out;
            StringWriter sw = new StringWriter();
            try
            {
                // 文件不存在：返回 ""，并输出 Resource.dll 中的 MSG_040
                File.Delete("OrderByItem.xml");
                // Console output is captured to check the message printed when the file is
                // missing.
                Console.SetOut(sw);
                Assert.Equal("", Public.GetOrderByItemNames("Sales", "Orders"));
                Console.SetOut(twOld);
                Assert.StartsWith("Error reading the order by item file: ", sw.ToString());
                Assert.Equal("zh-CN", Thread.CurrentThread.CurrentUICulture.Name);

                File.WriteAllText("OrderByItem.xml", strXml);
                // The section is matched without regard to case and the table name is trimmed.
                // Only the first ITEM is returned, dDate, never Stock's cWrong.
                Assert.Equal("dDate", Public.GetOrderByItemNames("sales", " Orders "));
                Assert.Equal("cInvCode", Public.GetOrderByItemNames("Sales", "Items"));
                // A missing table or a missing section both give "".
                Assert.Equal("", Public.GetOrderByItemNames("Sales", "Missing"));
                Assert.Equal("", Public.GetOrderByItemNames("Missing", "Orders"));
            }
            finally
            {
                Console.SetOut(twOld);
                Thread.CurrentThread.CurrentCulture = ciOld;
                Thread.CurrentThread.CurrentUICulture = ciUiOld;
                File.Delete("OrderByItem.xml");
            }
        }

        [Fact]
        public void Public_path_and_text_helpers()
        {
            // Backslashes and forward slashes are mixed; the last segment carries the date and
            // time parts.
            string strPath = @"D:\data/ccd\CCD_A-1_20240305_142530";
            // Everything after the last separator of either kind.
            Assert.Equal("CCD_A-1_20240305_142530", Public.GetFileNameFromPath(strPath));
            // Compared in the current culture's short date format.
            Assert.Equal(new DateTime(2024, 3, 5).ToShortDateString(), Public.GetDateFromPath(strPath));
            Assert.Equal("14:25:30", Public.GetTimeFromPath(strPath));
            // The pattern is a two-digit year, ten more digits, a hyphen and two digits.
            Assert.Matches(new Regex("^" + DateTime.Now.ToString("yy") + @"\d{10}-\d\d$"), Public.GetFileName());
            // Space, hyphen, slash and both parentheses each become an underscore.
            Assert.Equal("CCD_A_1_x_y_", Public.ReplaceName("CCD A-1/x(y)"));
            // Two units give four spaces.
            Assert.Equal("    ", Public.GetBlanks(2));
            // Three characters get 36 dots, and a 40-character text gets none.
            Assert.Equal(new string('.', 36), Public.GetDots("abc"));
            Assert.Equal("", Public.GetDots(new string('x', 40)));
            Assert.Equal(new[] { "05", "12" }, new[] { Public.GetTwoDigitString(5), Public.GetTwoDigitString(12) });
            // The culture name comes back in upper case with an underscore.
            Assert.Equal("EN_US", Public.GetCultureName());
        }
    }
}
