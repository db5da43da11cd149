/*
 * Three switches are read at class initialization; Read is declared below them, but as a static
 * method it can still be called by the initializers.
 */
using System;

namespace JurassicWar.Core.Maps;

public static class Fix172EditorText
{
    public static bool EventText { get; private set; } = Read("JW_EDITOR_EVENT_TEXT");

    public static bool PortraitRow { get; private set; } = Read("JW_EDITOR_PORTRAIT_ROW");

    public static bool PackHashForget { get; private set; } = Read("JW_EDITOR_PACK_HASH_FORGET");

    private static bool Read(string name) => Environment.GetEnvironmentVariable(name) != "0";
}
