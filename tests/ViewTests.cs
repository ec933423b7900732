/*
 * Loads the window and theme XAML from embedded resources through Gui.Res and checks them as plain
 * XML, without WPF. It checks that each element the window code looks up by x:Name exists with the
 * expected element type. It also checks that every {StaticResource ...} reference in either file
 * has a matching x:Key at the top level of the theme.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace MoriaModLauncher.Tests
{
    /// <summary>
    /// WPF does not run under Mono: the views are checked as the window would load them.
    /// </summary>
    public class ViewTests
    {
        /// <summary>
        /// The XAML language namespace, needed to read the x:Name and x:Key attributes.
        /// </summary>
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        /// <summary>
        /// The document is parsed in full before the using block disposes the resource stream.
        /// </summary>
        static XDocument Load(string name) { using (var s = Gui.Res(name)) return XDocument.Load(s); }

        [Fact]
        public void Views_AreEmbedded_AndDeclareEveryElementMainWinLooksUp()
        {
            XDocument win = Load("MainWindow.xaml"), theme = Load("HPortal-Dark.xaml");
            Assert.Equal("Window", win.Root.Name.LocalName);
            Assert.Equal("ResourceDictionary", theme.Root.Name.LocalName);
            // ToDictionary throws on a duplicate x:Name, so the names must also be unique.
            var named = win.Descendants().Where(e => e.Attribute(X + "Name") != null)
                           .ToDictionary(e => (string)e.Attribute(X + "Name"), e => e.Name.LocalName);
            // Each row starts with the element type; the remaining entries are names that must
            // have that type.
            string[][] wanted =
            {
                new[] { "Border", "RootBorder", "Badge" },
                new[] { "TextBlock", "TxtServer", "TxtLocal", "TxtDetail", "TxtFile", "TxtPct", "BadgeText", "TxtVersion", "ConfirmText" },
                new[] { "TextBox", "TxtGame" },
                new[] { "Button", "BtnDetect", "BtnBrowse", "BtnSync", "BtnCheck", "BtnPlay", "BtnBackups", "BtnRemove",
                        "BtnConfirmRemove", "BtnCancelRemove", "BtnMin", "BtnMax", "BtnClose" },
                new[] { "Grid", "ConfirmLayer" }, new[] { "ProgressBar", "Bar" }, new[] { "RichTextBox", "LogBox" }, new[] { "Image", "TitleIcon" },
            };
            foreach (string[] w in wanted)
                foreach (string name in w.Skip(1))
                {
                    Assert.True(named.ContainsKey(name), "missing " + name);
                    Assert.Equal(w[0], named[name]);
                }

            // Every static resource the window and the theme refer to is defined in the theme.
            var keys = theme.Root.Elements().Select(e => (string)e.Attribute(X + "Key")).ToList();
            // Substring(16) drops the "{StaticResource " prefix and TrimEnd the closing brace, so
            // "{StaticResource Accent}" gives "Accent".
            var refs = win.Descendants().Concat(theme.Descendants()).SelectMany(e => e.Attributes())
                          .Where(a => a.Value.StartsWith("{StaticResource ")).Select(a => a.Value.Substring(16).TrimEnd('}'));
            Assert.All(refs, k => Assert.Contains(k, keys));
        }
    }
}
