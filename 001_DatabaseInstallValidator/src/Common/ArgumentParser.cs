using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace DatabaseInstallValidator.Common
{
    /// <summary>How arguments are written: NAME=value, or /Name=value.</summary>
    public enum ArgumentFormats
    {
        NamedValue,
        Slash
    }

    /// <summary>
    /// Marks a field or property that AutoSetMembers fills from the argument of the same name (the
    /// member's own name when no names are given). A switch given without a value sets true, or
    /// false when SwitchMeansFalse is set.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class AutoSetMemberAttribute : Attribute
    {
        public AutoSetMemberAttribute()
        {
            Names = new string[0];
        }

        public AutoSetMemberAttribute(string[] names)
        {
            Names = names;
        }

        public string[] Names { get; private set; }
        public string Description { get; set; }
        public bool SwitchMeansFalse { get; set; }
    }

    /// <summary>
    /// Parses command-line arguments into names and values and sets the marked members of an
    /// object from them.
    /// </summary>
    public class ArgumentParser
    {
        readonly ArgumentFormats format;
        readonly bool allowUnknownArguments;
        readonly List<KeyValuePair<string, string>> arguments = new List<KeyValuePair<string, string>>();

        /// <param name="allowUnknownArguments">When false, AutoSetMembers throws for an argument that names no member of the object.</param>
        public ArgumentParser(ArgumentFormats format, bool allowUnknownArguments)
        {
            this.format = format;
            this.allowUnknownArguments = allowUnknownArguments;
            AssignSymbols = new[] { '=' };
        }

        public bool IgnoreCase { get; set; }

        /// <summary>The characters that separate a name from its value.</summary>
        public char[] AssignSymbols { get; set; }

        /// <summary>Further prefixes a name may carry besides the format's own ('/' for Slash); null for none.</summary>
        public char[] AllowedPrefixes { get; set; }

        /// <summary>
        /// Splits each argument into its name and value (null for a switch without a value). An
        /// argument without the prefix its format needs is rejected with an ArgumentException.
        /// </summary>
        public void Parse(string[] args)
        {
            arguments.Clear();
            foreach (string arg in args)
            {
                string text = arg;
                bool prefixed = text.Length > 0 && ((format == ArgumentFormats.Slash && text[0] == '/') ||
                    (AllowedPrefixes != null && Array.IndexOf(AllowedPrefixes, text[0]) >= 0));
                if (prefixed)
                    text = text.Substring(1);
                else if (format == ArgumentFormats.Slash)
                    throw new ArgumentException("Argument without its prefix: " + arg);
                int assign = text.IndexOfAny(AssignSymbols ?? new char[0]);
                arguments.Add(assign < 0
                    ? new KeyValuePair<string, string>(text, null)
                    : new KeyValuePair<string, string>(text.Substring(0, assign), text.Substring(assign + 1)));
            }
        }

        /// <summary>Sets every marked field and property of target that an argument names; the last such argument wins.</summary>
        public void AutoSetMembers(object target)
        {
            var known = new List<string>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                foreach (MemberInfo member in type.GetMembers(flags))
                {
                    var attribute = (AutoSetMemberAttribute)Attribute.GetCustomAttribute(member, typeof(AutoSetMemberAttribute));
                    if (attribute == null || !(member is FieldInfo || member is PropertyInfo))
                        continue;
                    string[] names = attribute.Names.Length > 0 ? attribute.Names : new[] { member.Name };
                    known.AddRange(names);
                    foreach (var argument in arguments)
                    {
                        if (Array.Exists(names, n => string.Compare(n, argument.Key, IgnoreCase, CultureInfo.InvariantCulture) == 0))
                            Set(target, member, argument.Value ?? (attribute.SwitchMeansFalse ? "false" : "true"));
                    }
                }
            }
            if (!allowUnknownArguments)
            {
                foreach (var argument in arguments)
                {
                    if (!known.Exists(n => string.Compare(n, argument.Key, IgnoreCase, CultureInfo.InvariantCulture) == 0))
                        throw new ArgumentException("Unknown argument: " + argument.Key);
                }
            }
        }

        static void Set(object target, MemberInfo member, string value)
        {
            FieldInfo field = member as FieldInfo;
            Type type = field != null ? field.FieldType : ((PropertyInfo)member).PropertyType;
            object converted = type == typeof(bool) ? bool.Parse(value) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            if (field != null)
                field.SetValue(target, converted);
            else
                ((PropertyInfo)member).SetValue(target, converted, null);
        }
    }
}
