/*
 * Checks the plug-in's settings as the settings window opened with F1 draws them. Every text drawn
 * during one frame is caught through GUI.Drawn. Each marked setting's mark and the order of the
 * plug-in's categories are then read from those texts.
 */
using UnityEngine;
using Xunit;

namespace TorviTor.Tests.Plugin;

/// <summary>The plug-in's settings in ConfigurationManager's settings window, loaded before it as the start loads it.</summary>
public class ConfigurationManagerTests : WorldTest
{
    public ConfigurationManagerTests() : base("ConfigurationManager") { }

    [Fact]
    public void WindowShowsEachSettingsMarkAndThePluginsCategoryOrder()
    {
        var drawn = new List<string>();
        void Draw(Rect rect, string text) => drawn.Add(text);
        World.Press(KeyCode.F1);
        GUI.Drawn += Draw;
        try { World.Frames(1); }
        finally { GUI.Drawn -= Draw; }

        var plugin = drawn.Skip(drawn.IndexOf($"{WolfPlugin.PluginName} {WolfPlugin.PluginVersion}")).ToList();
        // A setting's mark is the text drawn just before its "name: " label. The search starts at
        // the plug-in's name-and-version header.
        string Mark(string setting) => plugin[plugin.FindIndex(text => text.StartsWith(setting + ": ")) - 1];
        Assert.Equal("<color=#FFFFFFFF>S</color>", Mark("Activar SagaCompanions"));
        Assert.Equal("<color=#FFFFFFFF>C</color>", Mark("Avisar nuevas bendiciones"));
        string[] order = ["General", "Animales domesticados", "Lobos", "Invocaciones", "Monturas", "Mejoras de progresión", "Mapa", "Comandos", "Interfaz y Audio"];
        Assert.Equal(order, plugin.Where(order.Contains));
    }
}
