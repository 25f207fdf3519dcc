/*
 * Kinds of call a contact can carry: group, private or all-call.
 */
namespace Calrivik.Cps.Codeplug;

public enum CallType { Group = 0, Private = 1, All = 2 }
