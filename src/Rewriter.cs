/*
 * Finds every method and constructor in the target assembly that loads display text, and patches
 * them with one shared transpiler. Apply reads each body once, using KindOf through Classify to
 * count catalogue literals, card and stat field reads, phrase-table reads, and name, rarity,
 * status and TMP text calls. Only bodies with at least one hit are patched. Transpile runs KindOf
 * again on the same instructions with the same scope, so it rewrites what Apply counted. A body
 * that fails to patch has its exact-match literals registered with Tr instead.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using TMPro;

namespace CampfireCardsRU;

/// <summary>
/// Patches every method in the target assembly that shows a string to the player,
/// with a Harmony transpiler that adds one call after each such instruction:
///
///   ldstr              ->  Tr.S (or Tr.S2 with the class name, for scoped strings)
///   ldfld card field   ->  Tr.Card
///   ldsfld phrase table ->  Tr.Arr
///   call  Deck.RarityName / Ability.StatusName  ->  Tr.Rarity / Tr.Status
///   callvirt TMP_Text::set_text / get_text  (same arguments, other method)
/// </summary>
internal static class Rewriter
{
    /// <summary>
    /// None means the instruction is left alone; Classify buckets the rest as literals, fields or
    /// calls.
    /// </summary>
    private enum Kind { None, Literal, ScopedLiteral, CardField, StatField, PhraseTable,
        NameCall, RarityCall, StatusCall, SetText, GetText }

    public struct Result
    {
        /// <summary>
        /// Failed counts methods whose read or patch threw. The other four counters sum only
        /// patched methods.
        /// </summary>
        public int Methods, Literals, Fields, Calls, Failed;
    }

    /// <summary>
    /// These are resolved once, when the class is first used, and Transpile emits calls to them.
    /// </summary>
    private static readonly MethodInfo S = AccessTools.Method(typeof(Tr), nameof(Tr.S));
    private static readonly MethodInfo S2 = AccessTools.Method(typeof(Tr), nameof(Tr.S2));
    private static readonly MethodInfo Card = AccessTools.Method(typeof(Tr), nameof(Tr.Card));
    private static readonly MethodInfo Rarity = AccessTools.Method(typeof(Tr), nameof(Tr.Rarity));
    private static readonly MethodInfo Status = AccessTools.Method(typeof(Tr), nameof(Tr.Status));
    private static readonly MethodInfo Arr = AccessTools.Method(typeof(Tr), nameof(Tr.Arr));
    private static readonly MethodInfo SetText = AccessTools.Method(typeof(Tr), nameof(Tr.SetText));
    private static readonly MethodInfo GetText = AccessTools.Method(typeof(Tr), nameof(Tr.GetText));

    /// <summary>
    /// Apply sets this before any patch. KindOf reads it in both passes, so Apply must run first.
    /// </summary>
    private static Lang _lang;

    // Classes in which card names stay English.
    private static readonly HashSet<string> KeepEnglishNames = new(StringComparer.Ordinal)
    {
        "CampfireCards.Plugin",
        "CampfireCards.Hooks",
        "CampfireCards.Cards.Deck",
        "CampfireCards.Cards.Effects",
        "CampfireCards.Cards.LocalCards",
        "CampfireCards.Cards.RunMemoryFile",
        "CampfireCards.Abilities.AbilityRegistry",
        "CampfireCards.Core.ReportJson",
        "CampfireCards.Ui.BugReportScreen",
    };

    // Fields that hold display text.
    private static readonly HashSet<string> StatFields = new(StringComparer.Ordinal)
    {
        "ChannelDef.Label", "ChannelDef.More", "ChannelDef.Less", "ChannelDef.Never",
        "StatWords.More", "StatWords.Less", "StatWords.Never",
        "StatLine.Label", "Row.Label",
    };

    /// <summary>
    /// Keys are the declaring type's short name, a dot and the field name, so a Name field on any
    /// class called CardDef matches whatever its namespace.
    /// </summary>
    private static readonly HashSet<string> CardFields = new(StringComparer.Ordinal)
    {
        "CardDef.Name", "CardDef.Positive", "CardDef.Negative", "CardDef.Flavor",
    };

    /// <summary>
    /// These are static string[] fields; the loaded array becomes the argument of the added Arr
    /// call.
    /// </summary>
    private static readonly HashSet<string> PhraseTables = new(StringComparer.Ordinal)
    {
        "ConditionTable.Shown", "ConditionTable.Meaning",
        "DifficultyScale.TierNames", "SettingsFingerprint.RuleNames",
    };

    public static Result Apply(Harmony harmony, Assembly target, Lang lang, Action<string> warn)
    {
        _lang = lang;
        var result = new Result();
        var transpiler = new HarmonyMethod(AccessTools.Method(typeof(Rewriter), nameof(Transpile)));
        Type[] types;
        // If some types fail to load, the ones that did load are still processed.
        try { types = target.GetTypes(); }
        catch (ReflectionTypeLoadException e)
        { types = Array.FindAll(e.Types, t => t != null); }
        foreach (var t in types)
        {
            // Open generic types and their methods are skipped.
            if (t.ContainsGenericParameters) continue;
            // Nested classes share the scope of the class that encloses them: for Outer+Inner the
            // scope is Outer's full name.
            var scope = OuterName(t);
            var methods = new List<MethodBase>();
            methods.AddRange(t.GetMethods(BindingFlags.Static | BindingFlags.Instance
                | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            methods.AddRange(t.GetConstructors(BindingFlags.Static | BindingFlags.Instance
                | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            foreach (var m in methods)
            {
                if (m.IsAbstract || m.ContainsGenericParameters) continue;
                // Static constructors are never patched.
                // IsConstructor is false for them, so the type is checked.
                if (m is ConstructorInfo && m.IsStatic) continue;
                // Methods without an IL body are skipped.
                if (m.GetMethodBody() == null) continue;
                int literals = 0, fields = 0, calls = 0;
                try
                {
                    // Read the original instructions with Harmony's reader: it
                    // resolves tokens, which a raw byte walk does not.
                    foreach (var inst in PatchProcessor.ReadMethodBody(m))
                        Classify(inst.Key, inst.Value, scope, ref literals, ref fields, ref calls);
                    // With nothing to rewrite, the method is left unpatched and uncounted.
                    if (literals + fields + calls == 0) continue;
                    harmony.Patch(m, transpiler: transpiler);
                    result.Methods++;
                    result.Literals += literals;
                    result.Fields += fields;
                    result.Calls += calls;
                }
                catch (Exception e)
                {
                    // The read or the patch threw. The method is counted as skipped, and only this
                    // fallback acts on it.
                    result.Failed++;
                    // Even when the body cannot be rewritten, its own strings are
                    // still translated where they are shown.
                    var inDisplay = 0;
                    try
                    {
                        foreach (var inst in PatchProcessor.ReadMethodBody(m))
                        {
                            if (inst.Key != OpCodes.Ldstr) continue;
                            if (!(inst.Value is string s)) continue;
                            string translation = null;
                            // This uses the same precedence as KindOf, scoped text first and then
                            // global. Literals that only match a pattern are not registered here.
                            if (lang.Scoped.TryGetValue(scope, out var part)) part.TryGetValue(s, out translation);
                            if (translation == null) lang.Strings.TryGetValue(s, out translation);
                            if (translation != null)
                            {
                                // inDisplay is the growth of WholeCount across these calls, not
                                // the number of literals found.
                                var before = Tr.WholeCount;
                                Tr.AddWhole(s, translation);
                                inDisplay += Tr.WholeCount - before;
                            }
                        }
                    }
                    catch { }
                    // The inner exception's message is appended when one is wrapped.
                    var detail = e.InnerException != null ? " / " + e.InnerException.Message : "";
                    warn(t.FullName + "::" + m.Name + " could not be rewritten (" + e.GetType().Name
                        + ": " + e.Message + detail + "); "
                        + $"{inDisplay} of its messages will be translated when shown instead.");
                }
            }
        }
        return result;
    }

    private static string OuterName(Type t)
    {
        while (t.DeclaringType != null) t = t.DeclaringType;
        return t.FullName;
    }

    /// <summary>
    /// Classifies an instruction given the outermost class it sits in. Apply and Transpile both
    /// call this, so a change here alters the counts and the patch alike.
    /// </summary>
    private static Kind KindOf(OpCode op, object operand, string scope)
    {
        if (op == OpCodes.Ldstr && operand is string s)
        {
            // A scoped entry wins over a global one for the same text, which yields ScopedLiteral.
            if (_lang.Scoped.TryGetValue(scope, out var part) && part.ContainsKey(s))
                return Kind.ScopedLiteral;
            // A literal that only matches a pattern is still rewritten; an exact key is not
            // required.
            return _lang.Strings.ContainsKey(s) || _lang.MatchesPattern(s) ? Kind.Literal : Kind.None;
        }
        if (op == OpCodes.Ldfld && operand is FieldInfo fld && fld.FieldType == typeof(string)
            && fld.DeclaringType != null)
        {
            var key = fld.DeclaringType.Name + "." + fld.Name;
            // Card fields read inside a KeepEnglishNames class keep their English value. Stat
            // fields are rewritten everywhere.
            if (CardFields.Contains(key)) return KeepEnglishNames.Contains(scope) ? Kind.None : Kind.CardField;
            if (StatFields.Contains(key)) return Kind.StatField;
            return Kind.None;
        }
        if (op == OpCodes.Ldsfld && operand is FieldInfo arrFld && arrFld.FieldType == typeof(string[])
            && arrFld.DeclaringType != null)
        {
            return PhraseTables.Contains(arrFld.DeclaringType.Name + "." + arrFld.Name)
                ? Kind.PhraseTable : Kind.None;
        }
        if ((op == OpCodes.Call || op == OpCodes.Callvirt) && operand is MethodInfo mtd
            && mtd.DeclaringType != null)
        {
            var cls = mtd.DeclaringType.Name;
            // Only calls whose operand is declared on TMP_Text itself are matched here. Other
            // TMP_Text members are left alone.
            if (mtd.DeclaringType == typeof(TMP_Text))
            {
                if (mtd.Name == "set_text") return Kind.SetText;
                if (mtd.Name == "get_text") return Kind.GetText;
                return Kind.None;
            }
            // The return type is checked before the names, so a same-named method returning
            // anything but string is ignored.
            if (mtd.ReturnType != typeof(string)) return Kind.None;
            // Name lookups follow the same KeepEnglishNames rule as card fields and get the same
            // Card call.
            if (cls == "Deck" && (mtd.Name == "NameOf" || mtd.Name == "NameOfAbility"))
                return KeepEnglishNames.Contains(scope) ? Kind.None : Kind.NameCall;
            if (cls == "Deck" && mtd.Name == "RarityName") return Kind.RarityCall;
            if (cls == "Ability" && mtd.Name == "StatusName") return Kind.StatusCall;
        }
        return Kind.None;
    }

    private static void Classify(OpCode op, object operand, string scope, ref int literals, ref int fields, ref int calls)
    {
        switch (KindOf(op, operand, scope))
        {
            case Kind.Literal:
            case Kind.ScopedLiteral: literals++; break;
            case Kind.CardField:
            case Kind.StatField:
            case Kind.PhraseTable: fields++; break;
            case Kind.None: break;
            // NameCall, RarityCall, StatusCall, SetText and GetText all count as calls.
            default: calls++; break;
        }
    }

    private static IEnumerable<CodeInstruction> Transpile(
        IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        // The scope is rebuilt from the original method exactly as Apply built it.
        var scope = OuterName(original.DeclaringType);
        foreach (var ins in instructions)
        {
            switch (KindOf(ins.opcode, ins.operand, scope))
            {
                // The original instruction object is yielded first, so any labels and exception
                // blocks on it stay in place. The added call follows it and takes the value just
                // loaded as its argument.
                case Kind.Literal:
                    yield return ins;
                    yield return new CodeInstruction(OpCodes.Call, S);
                    break;
                case Kind.ScopedLiteral:
                    yield return ins;
                    // The class name is pushed as a second argument for S2.
                    yield return new CodeInstruction(OpCodes.Ldstr, scope);
                    yield return new CodeInstruction(OpCodes.Call, S2);
                    break;
                case Kind.CardField:
                case Kind.NameCall:
                    yield return ins;
                    yield return new CodeInstruction(OpCodes.Call, Card);
                    break;
                // Stat fields go through the same call as plain literals.
                case Kind.StatField:
                    yield return ins;
                    yield return new CodeInstruction(OpCodes.Call, S);
                    break;
                case Kind.PhraseTable:
                    yield return ins;
                    yield return new CodeInstruction(OpCodes.Call, Arr);
                    break;
                case Kind.RarityCall:
                    yield return ins;
                    yield return new CodeInstruction(OpCodes.Call, Rarity);
                    break;
                case Kind.StatusCall:
                    yield return ins;
                    yield return new CodeInstruction(OpCodes.Call, Status);
                    break;
                case Kind.SetText:
                    // The callvirt becomes a static call on the same stack: the text object and,
                    // for set_text, the new value become its arguments.
                    ins.opcode = OpCodes.Call;
                    ins.operand = SetText;
                    yield return ins;
                    break;
                case Kind.GetText:
                    ins.opcode = OpCodes.Call;
                    ins.operand = GetText;
                    yield return ins;
                    break;
                default:
                    yield return ins;
                    break;
            }
        }
    }

}
