/*
 * Returns an enum value's Description attribute text, or its name when that field has none or no
 * single field matches, as with combined flags.
 */
using System.ComponentModel;
using System.Reflection;

namespace ValdeRo.Config.Utils {
  public static class EnumExtensions {
    public static string GetDescription(this Enum value) {
      var name = value.ToString();
      var field = value.GetType().GetField(name);
      if (field == null) {
        return name;
      }
      var attr = field.GetCustomAttribute<DescriptionAttribute>();

      return attr?.Description ?? name;
    }
  }
}
