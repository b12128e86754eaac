/*
 * SwarmKit's log, written through MelonLogger under the mod's name.
 */
using MelonLoader;

namespace SwarmKit.Services;

public static class SwarmKitLog
{
    public static void Info(string text) => MelonLogger.Msg(text);

    public static void Warn(string text) => MelonLogger.Warning(text);

    public static void Error(string text, Exception exception) => MelonLogger.Error($"{text} : {exception}");
}
