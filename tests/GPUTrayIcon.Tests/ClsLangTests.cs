/*
 * Checks that cls_lang takes its texts from the language ID saved in Settings and falls back for
 * IDs outside its list.
 */
using System;
using GPUTrayIcon.Properties;
using Xunit;

namespace GPUTrayIcon.Tests
{
    public class ClsLangTests : IDisposable
    {
        const string EnglishACModeNotify = "Please make sure the AC adapter is connected before running this application";

        /// <summary>
        /// Dispose clears the saved ID so later tests get the default, empty value.
        /// </summary>
        public void Dispose()
        {
            Settings.Default.STRING_DC_MODE_UPDATE = string.Empty;
        }

        /// <summary>
        /// The ID must be saved before new cls_lang runs, because the texts are picked when it is
        /// built.
        /// </summary>
        static cls_lan_string texts_for(string savedID)
        {
            Settings.Default.STRING_DC_MODE_UPDATE = savedID;
            return new cls_lang().m_lan_str;
        }

        [Fact]
        public void A_saved_ID_in_the_list_picks_its_language()
        {
            cls_lan_string japanese = texts_for("0411");
            Assert.StartsWith("GPUのオーバークロック", japanese.ACModeNotify);
            Assert.False(japanese.NotifyStringHorizontalRight);

            cls_lan_string arabic = texts_for("0C01");
            Assert.NotEqual(EnglishACModeNotify, arabic.ACModeNotify);
            // The Arabic texts are flagged both too long and right-aligned, while the Japanese
            // texts stay left-aligned.
            Assert.True(arabic.NotifyStringTooLong);
            Assert.True(arabic.NotifyStringHorizontalRight);
        }

        [Theory]
        [InlineData("041")]
        [InlineData("0999")]
        public void Another_ID_falls_back(string savedID)
        {
            // The fallback asks kernel32 for the UI language; away from Windows that throws and
            // the "0400" texts are chosen.
            cls_lan_string texts = texts_for(savedID);
            Assert.Equal(EnglishACModeNotify, texts.ACModeNotify);
            Assert.Equal("Open", texts.TrayICON_Open);
            Assert.False(texts.NotifyStringHorizontalRight);
        }
    }
}
