/*
 * Kinds of setting: on/off toggle, number, or choice from options.
 */
namespace Calrivik.Cps.Settings;

public enum SettingKind { Toggle, Number, Choice }
