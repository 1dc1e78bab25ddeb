/*
 * Maps command-line tokens onto an options object's public properties by reflection, turns such an
 * object back into tokens, and fills defaults. Properties marked ArgCommandAttribute are
 * positional: sorted by Index, the i-th one reads args[i] as an enum name. Other properties are
 * flags written as a prefix plus the property name or an ArgAttribute alias, usually followed by a
 * value token. The unparse methods write the reverse form with a "/" prefix, and SetDefaults
 * applies ArgAttribute defaults only to properties left null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security;
using System.Text;
using garretec.system.security;
using garretec.system.security.cryptography;
using garretec.system.reflection;
using garretec.system.text.json;

namespace garretec.arg_parser;

public static class Args
{
  /// <summary>
  /// Used when the class has no ArgsAttribute.
  /// </summary>
  private static readonly string[] DefaultPrefixes = ["/"];

  /// <summary>
  /// Sets only the positional command properties and ignores every flag token.
  /// </summary>
  public static T ParseCommand<T>(string[] args) where T : new()
  {
    var result = new T();
    // Sorting on the nullable Index puts commands without an index before numbered ones.
    var cmdProperties = result.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
      .Where(p => Attribute.IsDefined(p, typeof(ArgCommandAttribute))).Select(p => new
      {
        property = p,
        propertyType = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType,
        attribute = p.GetCustomAttributes(typeof(ArgCommandAttribute)).FirstOrDefault() as ArgCommandAttribute
      }).OrderBy(pa => pa.attribute?.Index).ToList();

    if (cmdProperties.Count > 0)
    {
      for (int i = 0; i < cmdProperties.Count; i++)
      {
        var pa = cmdProperties[i];
        if (pa.propertyType == null) continue;
        // The i-th command in sort order reads only args[i]; missing positions leave the property
        // unset.
        var arg = i < args.Length ? args[i] : null;
        var property = pa.property;
        var propertyType = pa.propertyType;
        object temp;
        // Enum.TryParse also accepts numeric strings, so numbers are skipped to keep a token like
        // "3" from selecting an enum member by value.
        if (arg != null && int.TryParse(arg, out var _))
          continue;
        if (arg != null && Enum.TryParse(propertyType, arg, true, out temp))
          property.SetValue(result, temp);
      }
    }

    return result;
  }

  /// <summary>
  /// Runs the positional command pass first, then scans every token for flags; a token consumed as
  /// a command is not looked at again.
  /// </summary>
  public static T Parse<T>(string[] args, bool allowInvalidFlags = false) where T : new()
  {
    var result = new T();
    var type = result.GetType();
    var processedIndexes = new HashSet<int>();

    var cmdProperties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
      .Where(p => Attribute.IsDefined(p, typeof(ArgCommandAttribute))).Select(p => new
      {
        property = p,
        propertyType = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType,
        attribute = p.GetCustomAttributes(typeof(ArgCommandAttribute)).FirstOrDefault() as ArgCommandAttribute
      }).OrderBy(pa => pa.attribute?.Index).ToList();
    if (cmdProperties.Count > 0)
    {
      for (int i = 0; i < cmdProperties.Count; i++)
      {
        var pa = cmdProperties[i];
        if (pa.propertyType == null) continue;
        var arg = i < args.Length ? args[i] : null;
        var property = pa.property;
        var propertyType = pa.propertyType;
        object temp;
        if (arg != null && int.TryParse(arg, out var _))
          continue;
        if (arg != null && Enum.TryParse(propertyType, arg, true, out temp))
        {
          property.SetValue(result, temp);
          // Only matched positions are recorded, so an unmatched or numeric token at a command
          // position is still scanned as a flag.
          processedIndexes.Add(i);
        }
      }
    }

    var classAttribute = type.GetCustomAttributes(typeof(ArgsAttribute)).FirstOrDefault() as ArgsAttribute;
    var prefixes = classAttribute?.Prefixes ?? DefaultPrefixes;

    // Every public property takes part, including command properties, so a command can also be set
    // by a flag.
    var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public).Select(p => new
    {
      property = p,
      propertyType = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType,
      attribute = p.GetCustomAttributes(typeof(ArgAttribute)).FirstOrDefault() as ArgAttribute,
    }).ToList();

    for (var index = 0; index < args.Length; index++)
    {
      if (processedIndexes.Contains(index)) continue;
      var propertyProcessed = false;
      var arg = args[index];
      var next = index + 1 < args.Length ? args[index + 1] : null;

      foreach (var pa in properties)
      {
        if (pa.propertyType == null) continue;
        // Aliases and the property name are all accepted; Distinct drops an alias equal to the
        // name.
        var vargs = pa.attribute?.Flags.ToList().Append(pa.property.Name).Distinct().ToArray() ?? [pa.property.Name];
        foreach (var farg in vargs)
        {
          foreach (var prefix in prefixes)
          {
            // Matching ignores case, so "/Verbose" and "/VERBOSE" both hit a property named
            // Verbose.
            if (arg.Equals($"{prefix}{farg}", System.StringComparison.InvariantCultureIgnoreCase))
            {
              var isBool = pa.property.PropertyType == typeof(bool) ||
                           pa.property.PropertyType == typeof(bool?);
              object value = next;
              var cleanNext = next?.TrimStart('"').TrimEnd('"');
              var handled = false;

              // A bool flag consumes the next token only when it reads true, false or null, with
              // surrounding quotes trimmed. For ["/verbose", "/count", "5"], "/count" is none of
              // these, so Verbose becomes true and "/count" is scanned next.
              if (isBool)
              {
                if ("true".Equals(cleanNext, System.StringComparison.InvariantCultureIgnoreCase))
                {
                  value = true;
                  handled = true;
                }
                else if ("false".Equals(cleanNext, System.StringComparison.InvariantCultureIgnoreCase))
                {
                  value = false;
                  handled = true;
                }
                else if ("null".Equals(cleanNext, System.StringComparison.InvariantCultureIgnoreCase))
                {
                  // "null" clears a bool? but sets a plain bool to false, since a non-nullable
                  // property cannot hold null.
                  if (pa.property.PropertyType == typeof(bool?))
                    value = null;
                  else
                    value = false;
                  handled = true;
                }
                else
                {
                  value = true;
                  handled = false;
                }
              }
              else if (pa.propertyType == typeof(SecureString))
              {
                value = cleanNext.ToSecureString();
                handled = true;
              }
              else if (pa.propertyType?.IsEnum ?? false)
              {
                // Numeric enum values are rejected outright rather than skipped as in the command
                // pass.
                if (int.TryParse(cleanNext, out var _))
                  throw new ArgumentException($"number {cleanNext} is an invalid value for {pa.propertyType.Name}");
                if (!Enum.TryParse(pa.propertyType, cleanNext, true, out value))
                  throw new ArgumentException($"{cleanNext} is an invalid value for {pa.propertyType.Name}");
                handled = true;
              }
              else
              {
                // For ["/count", "5"] with an int Count, "5" is converted to 5 and the value token
                // is consumed.
                value = Convert.ChangeType(cleanNext, pa.propertyType);
                handled = true;
              }

              pa.property.SetValue(result, value);
              // Skips the value token; the loop's own increment then moves past it.
              if (handled) index++;
              propertyProcessed = true;
              break;
            }
          }

          if (propertyProcessed) break;
        }

        if (propertyProcessed) break;
      }

      // Only tokens starting with a prefix count as unknown flags; stray plain tokens are ignored.
      if (!allowInvalidFlags && !propertyProcessed && prefixes.Any(p => args[index].StartsWith(p)))
      {
        // The message lists only property names with the first prefix, not the aliases.
        var flags = properties.Select(p => prefixes.FirstOrDefault() + p.property.Name).ToList();
        throw new Exception($"Unknown argument[{index}]: \"{arg}\", valid arguments are: {String.Join(", ", flags)}");
      }
    }

    return result;
  }

  /// <summary>
  /// Writes command values first in Index order, separated by spaces, then each non-command
  /// property as /Name "value". A true bool becomes a bare /Name, a false bool is left out, and
  /// null values are skipped. With mask set, SecureString properties, properties with
  /// PrintMaskAttribute and names containing "password" print as "xxx".
  /// </summary>
  public static string Unparse(object arguments, bool mask)
  {
    if (arguments == null) return null;
    bool first = true;
    StringBuilder builder = new StringBuilder();

    var cmdProperties = arguments.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
      .Where(p => Attribute.IsDefined(p, typeof(ArgCommandAttribute))).Select(p => new
      {
        property = p,
        propertyType = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType,
        attribute = p.GetCustomAttributes(typeof(ArgCommandAttribute)).FirstOrDefault() as ArgCommandAttribute
      }).OrderBy(pa => pa.attribute?.Index).ToList();
    if (cmdProperties.Count > 0)
    {
      foreach (var pa in cmdProperties)
      {
        string value = pa.property.GetValue(arguments)?.ToString();
        if (value != null)
        {
          // Command values print bare, without a flag name or quotes.
          builder.Append($"{(first ? "" : " ")}{value}");
          first = false;
        }
      }
    }

    var properties = arguments.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
      .Select(p => new
      {
        property = p,
        propertyType = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType,
        mask = p.GetCustomAttributes(typeof(PrintMaskAttribute)).FirstOrDefault() as PrintMaskAttribute,
        cmdAttribute = p.GetCustomAttributes(typeof(ArgCommandAttribute)).FirstOrDefault() as ArgCommandAttribute,
      }).Where(p => p.cmdAttribute == null)
      .ToList();

    // With no non-command properties only the command values are returned.
    if (properties.Count == 0) return builder.ToString();
    foreach (var pa in properties)
    {
      var name = pa.property.Name;
      string value = mask && (pa.propertyType == typeof(SecureString) || pa.mask != null ||
                              name.Contains("password",
                                System.StringComparison.InvariantCultureIgnoreCase))
        ? "xxx"
        : pa.property.GetValue(arguments)?.ToString();
      if (value != null)
      {
        if (pa.property.PropertyType == typeof(bool))
        {
          if (bool.TryParse(value, out var flagValue) && flagValue)
            builder.Append($"{(first ? "" : " ")}/{name}");
        }
        else if (pa.property.PropertyType == typeof(bool?))
        {
          // A masked bool? prints with its masked value.
          if (bool.TryParse(value, out var flagValue) && flagValue)
            builder.Append($"{(first ? "" : " ")}/{name}");
          else
            builder.Append($"{(first ? "" : " ")}/{name} \"{value}\"");
        }
        else
          builder.Append($"{(first ? "" : " ")}/{name} \"{value}\"");

        first = false;
      }
    }

    return builder.ToString();
  }

  /// <summary>
  /// Follows the same rules as Unparse but returns separate tokens, so values are added without
  /// quotes and a flag and its value are two elements.
  /// </summary>
  public static List<string> UnparseToStringList(object arguments, bool mask)
  {
    var result = new List<string>();
    if (arguments == null) return result;

    var cmdProperties = arguments.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
      .Where(p => Attribute.IsDefined(p, typeof(ArgCommandAttribute))).Select(p => new
      {
        property = p,
        propertyType = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType,
        attribute = p.GetCustomAttributes(typeof(ArgCommandAttribute)).FirstOrDefault() as ArgCommandAttribute
      }).OrderBy(pa => pa.attribute?.Index).ToList();
    if (cmdProperties.Count > 0)
    {
      foreach (var pa in cmdProperties)
      {
        string value = pa.property.GetValue(arguments)?.ToString();
        if (value != null)
        {
          result.Add(value);
        }
      }
    }

    var properties = arguments.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
      .Select(p => new
      {
        property = p,
        propertyType = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType,
        mask = p.GetCustomAttributes(typeof(PrintMaskAttribute)).FirstOrDefault() as PrintMaskAttribute,
        cmdAttribute = p.GetCustomAttributes(typeof(ArgCommandAttribute)).FirstOrDefault() as ArgCommandAttribute,
      }).Where(p => p.cmdAttribute == null)
      .ToList();

    foreach (var pa in properties)
    {
      var name = pa.property.Name;
      string value = mask && (pa.propertyType == typeof(SecureString) || pa.mask != null ||
                              name.Contains("password",
                                System.StringComparison.InvariantCultureIgnoreCase))
        ? "xxx"
        : pa.property.GetValue(arguments)?.ToString();
      if (value != null)
      {
        if (pa.property.PropertyType == typeof(bool))
        {
          if (bool.TryParse(value, out var flagValue) && flagValue)
            result.Add("/"+name);
        }
        else if (pa.property.PropertyType == typeof(bool?))
        {
          // A false or null-free bool? yields "/Name" followed by "False", which Parse reads back
          // as false.
          if (bool.TryParse(value, out var flagValue) && flagValue)
            result.Add("/"+name);
          else
          {
            result.Add("/"+name);
            result.Add(value);
          }
        }
        else
        {
          result.Add("/"+name);
          result.Add(value);
        }

      }
    }

    return result;
  }

  /// <summary>
  /// Fills properties that are still null with their ArgAttribute default, converted to the
  /// property's underlying type. A non-nullable value type never reads as null, so its default is
  /// never applied here. Properties marked PrintIgnoreAttribute are skipped.
  /// </summary>
  public static void SetDefaults(object arguments)
  {
    if (arguments == null) return;

    var properties = arguments.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
      .Select(p => new
      {
        property = p,
        propertyType = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType,
        ignore = p.GetCustomAttributes(typeof(PrintIgnoreAttribute)).FirstOrDefault() as PrintIgnoreAttribute,
        attribute = p.GetCustomAttributes(typeof(ArgAttribute)).FirstOrDefault() as ArgAttribute,
      }).Where(p => p.ignore == null)
      .ToList();

    foreach (var pa in properties)
    {
      var value = pa.property.GetValue(arguments);
      if (pa.attribute?.DefaultValue != null && value == null)
      {
        var defaultValue = pa.attribute.DefaultValue;
        if (pa.propertyType != null)
        {
          object temp;
          // A string default is turned into a SecureString, an enum default is parsed by name
          // ignoring case, and any other default goes through Convert.ChangeType.
          if (pa.propertyType == typeof(SecureString))
            temp = defaultValue?.ToString().ToSecureString();
          else if (pa.propertyType.IsEnum)
            Enum.TryParse(pa.propertyType, defaultValue?.ToString(), true, out temp);
          else
            temp = Convert.ChangeType(defaultValue, pa.propertyType);
          pa.property.SetValue(arguments, temp);
        }
      }
    }
  }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class ArgsAttribute : Attribute
{
  /// <summary>
  /// The first prefix is the one shown in the unknown-argument message.
  /// </summary>
  public ArgsAttribute(string prefix, params string[] prefixes)
  {
    Prefixes = prefixes.Prepend(prefix).ToArray();
  }

  public string[] Prefixes { get; }
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class ArgCommandAttribute : Attribute
{
  public ArgCommandAttribute()
  {
  }

  public ArgCommandAttribute(int index)
  {
    Index = index;
  }

  /// <summary>
  /// Null when the parameterless constructor is used; such commands sort first.
  /// </summary>
  public int? Index { get; }
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class ArgAttribute : Attribute
{
  public ArgAttribute()
  {
    DefaultValue = null;
    Flags = [];
  }

  public ArgAttribute(object defaultValue)
  {
    DefaultValue = defaultValue;
    Flags = [];
  }

  /// <summary>
  /// Each flag is an extra name accepted after any prefix, alongside the property name.
  /// </summary>
  public ArgAttribute(object defaultValue, params string[] flags)
  {
    DefaultValue = defaultValue;
    Flags = flags;
  }

  public ArgAttribute(params string[] flags)
  {
    DefaultValue = null;
    Flags = flags;
  }

  public object DefaultValue { get; }

  public string[] Flags { get; }
}
