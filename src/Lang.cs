/*
 * Connects the Lang lookup to WPF. In XAML, {L:Key} builds a one-way binding to the indexer of
 * LangProvider.Instance with the path [Key]. A Refresh after a language change makes every such
 * binding re-read its text.
 */
using System;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using VideoForge.Models;
using VideoForge.Services;

namespace VideoForge;

/// <summary>言語参照用。INotifyPropertyChanged で UI を動的更新</summary>
public class LangProvider : INotifyPropertyChanged
{
    public static LangProvider Instance { get; } = new();

    public string this[string key] => Lang.Get(key);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// "Item[]" is the property name that WPF watches for indexer bindings, so all [Key] bindings
    /// update together.
    /// </summary>
    public void Refresh() =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
}

/// <summary>{L:Key} マークアップ拡張</summary>
[MarkupExtensionReturnType(typeof(object))]
public class L : MarkupExtension
{
    public string Key { get; }
    public L(string key) => Key = key;
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding($"[{Key}]")
        {
            Source = LangProvider.Instance,
            Mode = BindingMode.OneWay
        }.ProvideValue(serviceProvider);
}
