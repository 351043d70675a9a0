/*
 * Deep-copies a project graph through reflection, so the copy shares no list, dictionary or model
 * object with the original. Copy recurses with an identity map, so a shared reference or a cycle
 * maps to exactly one copy. Value types and strings are reused, and dictionaries and lists are
 * rebuilt as their own runtime type. Other objects must belong to the model's assembly: they are
 * shallow-cloned and then each field is replaced by its copy, with delegate fields set to null.
 * Any other type throws InvalidOperationException.
 */
using System.Collections;
using System.Reflection;
using Dranonia.Core;

namespace Dranonia.Infrastructure;

/// <summary>
/// Captures an isolated UI-thread model state so project persistence can continue
/// while the editor continues responding to user interaction.
/// </summary>
public static class ProjectSaveSnapshot
{
    /// <summary>
    /// MemberwiseClone is protected, so it is fetched by reflection to get a field-for-field copy
    /// without running a constructor.
    /// </summary>
    private static readonly MethodInfo? MemberwiseCloneMethod = typeof(object).GetMethod(
        "MemberwiseClone",
        BindingFlags.Instance | BindingFlags.NonPublic);

    public static DranoniaProject Capture(DranoniaProject project)
    {
        // Reference equality keeps records that compare equal but are distinct objects as two
        // separate copies.
        return (DranoniaProject)Copy(project, new Dictionary<object, object?>(ReferenceEqualityComparer.Instance))!;
    }

    private static object? Copy(object? source, Dictionary<object, object?> copied)
    {
        if (source is null) return null;

        var sourceType = source.GetType();
        if (sourceType.IsValueType || source is string) return source;
        if (copied.TryGetValue(source, out var existing)) return existing;

        if (source is IDictionary sourceDictionary)
        {
            // Preserves the comparer, so an ordinal Dictionary<string, T> is rebuilt through its
            // comparer constructor. Without a Comparer property or a matching constructor, the
            // parameterless constructor is used. Keys are reused, not copied.
            var comparer = sourceType.GetProperty("Comparer")?.GetValue(source);
            var target = (IDictionary)(sourceType.GetConstructors()
                    .FirstOrDefault(candidate =>
                    {
                        if (comparer is null) return false;
                        var parameters = candidate.GetParameters();
                        return parameters is { Length: 1 } && parameters[0].ParameterType.IsInstanceOfType(comparer);
                    })
                    ?.Invoke([comparer])
                ?? Activator.CreateInstance(sourceType)!);
            // Registering before filling lets a value that points back to this dictionary resolve
            // to the new target instead of recursing forever.
            copied.Add(source, target);
            foreach (DictionaryEntry entry in sourceDictionary)
                target.Add(entry.Key, Copy(entry.Value, copied));
            return target;
        }

        if (source is IList sourceList)
        {
            // Requires a parameterless constructor; items are copied in their original order.
            var target = (IList)Activator.CreateInstance(sourceType)!;
            copied.Add(source, target);
            foreach (var item in sourceList)
                target.Add(Copy(item, copied));
            return target;
        }

        // Anything outside the model assembly that is not a list or dictionary, such as a Uri
        // field, is rejected here.
        if (sourceType.Assembly != typeof(DranoniaProject).Assembly)
            throw new InvalidOperationException($"不支持的项目数据类型：{sourceType.FullName}");
        var value = MemberwiseCloneMethod!.Invoke(source, null)!;
        copied.Add(source, value);
        // DeclaredOnly returns one class's own fields, so each base type is walked to copy
        // inherited private fields too.
        for (var current = sourceType; current is not null && current != typeof(object); current = current.BaseType)
        {
            foreach (var field in current.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                // Runtime callback registration is not project state and can restore an older service reference.
                field.SetValue(value, typeof(Delegate).IsAssignableFrom(field.FieldType)
                    ? null
                    : Copy(field.GetValue(source), copied));
            }
        }
        return value;
    }
}
