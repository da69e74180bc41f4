// Stand-in for the game's TaleWorlds.SaveSystem assembly: the saveable attributes, the definer that
// records saveable types, and a save store that holds a campaign's saved values in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using TaleWorlds.CampaignSystem;

namespace TaleWorlds.SaveSystem
{
    [AttributeUsage(AttributeTargets.Class)]
    public class SaveableClassAttribute : Attribute
    {
        public SaveableClassAttribute(int id)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SaveablePropertyAttribute : Attribute
    {
        public SaveablePropertyAttribute(int id)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SaveableFieldAttribute : Attribute
    {
        public SaveableFieldAttribute(int id)
        {
        }
    }

    public abstract class SaveableTypeDefiner
    {
        static readonly HashSet<Type> classTypes = new HashSet<Type>();
        static readonly HashSet<Type> containerTypes = new HashSet<Type>();

        protected SaveableTypeDefiner(int saveBaseId)
        {
        }

        protected internal virtual void DefineClassTypes()
        {
        }

        protected internal virtual void DefineContainerDefinitions()
        {
        }

        protected void AddClassDefinition(Type type, int saveId) => classTypes.Add(type);

        protected void ConstructContainerDefinition(Type type) => containerTypes.Add(type);

        // Copies a value as a save holds it: basic values as they are, recorded containers item by
        // item, recorded classes by their saveable fields and properties. Anything else is refused.
        internal static object copy(object value)
        {
            if (value == null)
                return null;
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string)
                return value;
            if (containerTypes.Contains(type))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value)
                    list.Add(copy(item));
                return list;
            }
            if (!classTypes.Contains(type))
                throw new InvalidOperationException(type + " is not defined as saveable");
            var saved = FormatterServices.GetUninitializedObject(type);
            foreach (var member in type.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (member is PropertyInfo property && property.IsDefined(typeof(SaveablePropertyAttribute)))
                    property.SetValue(saved, copy(property.GetValue(value)));
                else if (member is FieldInfo field && field.IsDefined(typeof(SaveableFieldAttribute)))
                    field.SetValue(saved, copy(field.GetValue(value)));
            }
            return saved;
        }
    }

    public class SaveStore : IDataStore
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public bool IsSaving { get; set; }

        public void SyncData<T>(string key, ref T data)
        {
            if (IsSaving)
                values[key] = SaveableTypeDefiner.copy(data);
            // A key that the save lacks, as in a campaign saved before the module was added, leaves
            // the field as it is.
            else if (values.TryGetValue(key, out var value))
                data = (T)SaveableTypeDefiner.copy(value);
        }
    }
}
