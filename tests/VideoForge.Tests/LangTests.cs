/*
 * Switches the UI language and expects both Lang.Get and the LangProvider indexer to return the
 * Japanese text. It also expects an "Item[]" change notice, so that indexer bindings refresh. An
 * unsupported code falls back to "en", and an unknown key comes back as the key itself. The
 * finally block detaches the handler and restores English, because both objects are static and
 * shared across tests.
 */
using System.ComponentModel;

namespace VideoForge.Tests;

public class LangTests
{
    [Fact]
    public void SwitchingLanguageRefreshesBindingsAndFallsBack()
    {
        var raised = new List<string?>();
        PropertyChangedEventHandler handler = (_, e) => raised.Add(e.PropertyName);
        LangProvider.Instance.PropertyChanged += handler;
        try
        {
            Lang.SetLanguage("ja");
            Assert.Equal("結合", Lang.Get("TabMerge"));
            Assert.Equal("結合", LangProvider.Instance["TabMerge"]);
            Assert.Contains("Item[]", raised);

            Lang.SetLanguage("fr");
            Assert.Equal("en", Lang.Current);
            Assert.Equal("Merge", Lang.Get("TabMerge"));
            Assert.Equal("NoSuchKey", Lang.Get("NoSuchKey"));
        }
        finally
        {
            LangProvider.Instance.PropertyChanged -= handler;
            Lang.SetLanguage("en");
        }
    }
}
