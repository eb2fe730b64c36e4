using System;
using System.Reflection;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class ReflectedMember
    {
        private const BindingFlags InstanceMembers =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Reads a public or non-public instance property or field, looking through base types.
        /// False for a null instance or a member that does not exist; a throwing getter throws.
        /// </summary>
        internal static bool TryRead(object instance, string memberName, out object value)
        {
            value = null;
            if (instance == null || string.IsNullOrEmpty(memberName))
            {
                return false;
            }

            for (Type type = instance.GetType(); type != null; type = type.BaseType)
            {
                PropertyInfo property = type.GetProperty(memberName, InstanceMembers);
                if (property != null && property.CanRead && property.GetIndexParameters().Length == 0)
                {
                    value = property.GetValue(instance);
                    return true;
                }

                FieldInfo field = type.GetField(memberName, InstanceMembers);
                if (field != null)
                {
                    value = field.GetValue(instance);
                    return true;
                }
            }

            return false;
        }
    }
}
