using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using TimeLinkLauncher.Core;

namespace TimeLinkLauncher.Controls;

/// <summary>
/// <c>{c:T 'text'}</c>: the English text through <see cref="Tr"/>, as a binding that follows <see cref="Tr.Changed"/>,
/// so every text changes with the launcher's language.
/// </summary>
public class TExtension : MarkupExtension
{
    readonly string text;

    public TExtension(string text) => this.text = text;

    /// <summary>One live text per English text, so views made again and again add no more handlers to Tr.Changed.</summary>
    static readonly Dictionary<string, Live> texts = new(StringComparer.Ordinal);

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding(nameof(Live.Text))
        {
            Source = texts.TryGetValue(text, out var live) ? live : texts[text] = new Live(text),
            Mode = BindingMode.OneWay,
        };

    /// <summary>The text in the current language, saying so when the language changes.</summary>
    sealed class Live : INotifyPropertyChanged
    {
        readonly string english;

        public Live(string english)
        {
            this.english = english;
            Tr.Changed += () => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text)));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Text => Tr.T(english);
    }
}
