/*
 * Runs the parser against a PDF on disk and checks the list it returns, so the test depends on
 * that file existing at the given path.
 */
using System;
using System.Threading.Tasks;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Microsoft.Win32;
using Newtonsoft.Json;
using NorbeTo.Domain.Data;
using NorbeTo.Tools;
using Wpf.Ui.Controls;
using TextBox = Wpf.Ui.Controls.TextBox;
using static NorbeTo.Tools.KeyboardFocusFix;
using System.Windows.Media;   // Color/Brush
using System.Windows;

namespace Tests
{
    [TestClass]
    public class MainViewModelTests
    {
        /// <summary>
        /// Passes only if the result is non-null, non-empty and free of blank panel_id values, and
        /// contains at least one entry whose panel_id equals "STA" ignoring case. A list with a
        /// blank ID fails before that last check.
        /// </summary>
        [TestMethod]
        public async Task AckNeededScreensTest()
        {
            // Use an absolute file path for downloads
            var downloadPath = @"/Users/exampleuser/Library/Mobile Documents/com~apple~CloudDocs/Code/BELNETO/Downloads/FAN Screener FY26.pdf";

            var parser = new AutoParsePlugin();
            var results = await parser.ExtractAckNeededScreensAsync(downloadPath);

            Assert.IsNotNull(results, "Parser returned null.");
            Assert.IsTrue(results.Count > 0, "Parser returned no results.");
            Assert.IsTrue(
                results.TrueForAll(r => !string.IsNullOrWhiteSpace(r.panel_id)),
                "One or more results have an empty panel_id."
            );
            Assert.IsTrue(
                results.Exists(r => r.panel_id.Equals("STA", StringComparison.OrdinalIgnoreCase)),
                "Expected a result with panel_id 'STA' not found."
            );
        }
    }
}
