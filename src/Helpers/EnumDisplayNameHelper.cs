/*
 * Reflection helpers that map enum members to and from the names in their DisplayAttribute. They
 * can list every display name of an enum type, read one value's display name, or find the member
 * whose display name matches a string. Each one throws ArgumentException when the type is not an
 * enum, an attribute is missing, or nothing matches.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace Dalnerex.Helpers
{
    public static class EnumDisplayNameHelper
    {
        public static List<string> GetEnumsDisplayNames(Type enumType)
        {
            if (enumType == null || !enumType.IsEnum)
            {
                throw new ArgumentException("Invalid enumType specified. Either it is null or it is not an Enum.");
            }

            // An enum type's public static fields are its named members, one field per member.
            var enumValues = enumType.GetFields(BindingFlags.Public | BindingFlags.Static);
            List<string> displayNames = new List<string>();

            foreach (var enumValue in enumValues)
            {
                var displayAttribute = enumValue.GetCustomAttribute<DisplayAttribute>();
                if (displayAttribute == null)
                {
                    // A single member without the attribute makes the whole call fail, and no
                    // partial list is returned.
                    throw new ArgumentException($"DisplayAttribute is missing for {enumValue.Name}.", nameof(enumType));
                }

                // GetName can return null when the attribute has no Name, and that null is added
                // to the list unchanged.
                displayNames.Add(displayAttribute.GetName());
            }

            return displayNames;
        }

        public static string GetEnumDisplayName<T>(this T enumValue) where T : Enum
        {
            if (enumValue == null)
            {
                throw new ArgumentNullException(nameof(enumValue));
            }

            Type type = typeof(T);
            // An undefined or combined value has no single field of that name. For example, an
            // undefined 7 formats as "7", GetField then returns null, and the method throws.
            string name = enumValue.ToString();

            var memberInfo = type.GetField(name);
            var displayAttribute = memberInfo?.GetCustomAttribute<DisplayAttribute>();

            if (displayAttribute != null)
            {
                string? displayName = displayAttribute.GetName();
                if (displayName != null)
                {
                    return displayName;
                }
            }

            throw new ArgumentException(
                $"The specified {nameof(enumValue)} {enumValue} does not have a {nameof(DisplayAttribute)} specified.",
                nameof(enumValue));
        }

        public static T GetEnumFromDisplayName<T>(string displayName) where T : Enum
        {
            ArgumentNullException.ThrowIfNull(displayName);

            Type enumType = typeof(T);
            foreach (var field in enumType.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                DisplayAttribute? attr = field.GetCustomAttribute<DisplayAttribute>();
                // The comparison is exact and case-sensitive. The first field whose display name
                // matches wins, so a duplicate display name resolves to the earlier field
                // returned.
                if (attr != null && attr.GetName() == displayName)
                {
                    // Parsing the matched field's name turns it back into a value of T.
                    return (T)Enum.Parse(enumType, field.Name);
                }
            }

            throw new ArgumentException($"No matching enum value found for display name '{displayName}'.", nameof(displayName));
        }
    }
}
