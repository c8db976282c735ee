/*
 * Builds one settings-window hotkey row in code and starts key recording when that row's key
 * button is clicked. Each row binds to a data context exposing Id, Label, Trigger and KeyText. The
 * button's Tag carries the trigger, which the click handler parses back into a HotkeyTrigger for
 * HotkeyRecorderHud.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using RefDrop.Models;
using RefDrop.Services;

namespace RefDrop.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        LocalizationService.LanguageChanged += RefreshHotkeyButtons;
        // Detaching on Closed stops the static event from keeping this closed window alive.
        Closed += (_, _) => LocalizationService.LanguageChanged -= RefreshHotkeyButtons;
    }

    private void OnHotkeyClick(object? sender, RoutedEventArgs e)
    {
        // Does nothing when the sender lacks a string Tag or the text names no HotkeyTrigger
        // member.
        if (sender is not Control { Tag: string tagString }
            || !Enum.TryParse<HotkeyTrigger>(tagString, out var trigger))
            return;

        HotkeyRecorderHud.Start(trigger);
    }

    private Control BuildHotkeyRow()
    {
        var row = new Border();
        row.Classes.Add("rowDivider");
        row.Bind(Control.TagProperty, new Binding("Id"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 14, 0, 14),
        };
        row.Child = grid;

        var texts = new StackPanel();
        Grid.SetColumn(texts, 0);
        grid.Children.Add(texts);

        var label = new TextBlock();
        label.Classes.Add("rowLabel");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        texts.Children.Add(label);

        var description = new TextBlock();
        description.Classes.Add("rowDesc");
        description.Bind(TextBlock.TextProperty, new Binding("Trigger"));
        texts.Children.Add(description);

        var keyButton = new Button();
        Grid.SetColumn(keyButton, 1);
        keyButton.Classes.Add("kbd");
        // OnHotkeyClick reads this bound Tag to learn which trigger to record.
        keyButton.Bind(Control.TagProperty, new Binding("Trigger"));
        keyButton.Bind(ContentControl.ContentProperty, new Binding("KeyText"));
        keyButton.Click += OnHotkeyClick;
        grid.Children.Add(keyButton);

        return row;
    }
}
