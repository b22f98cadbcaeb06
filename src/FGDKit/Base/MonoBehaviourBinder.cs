using System;
using System.IO;
using UnityEngine;
using Common;

namespace FGDKit.Base
{
    // Base of the data binders: data is handed in by SetSimpleInternalData and written out by the
    // Serialize methods; when the binder wakes, the init hook of its type runs on it.
    public abstract class BaseMonoBehaviourBinder : MonoBehaviour
    {
        protected abstract Func<BaseMonoBehaviourBinder, MonoBehaviour> GetInitHook();

        protected virtual void Awake()
        {
            var hook = GetInitHook();
            if (hook != null)
            {
                hook(this);
            }
        }

        public virtual void SetSimpleInternalData(object obj)
        {
        }

        public virtual void SerializeToTable(ref DataTableEx table)
        {
        }

        public virtual int SerializeToBin(ref BinaryWriter w)
        {
            return 0;
        }

        public virtual bool IsPrefabRootScript()
        {
            return false;
        }
    }

    public abstract class MonoBehaviourBinder : BaseMonoBehaviourBinder
    {
    }

    // Component types that must not share an object with the marked binder.
    [AttributeUsage(AttributeTargets.Class)]
    public class ExcludeComponentsAttribute : Attribute
    {
        public readonly Type[] types;

        public ExcludeComponentsAttribute(Type[] types)
        {
            this.types = types;
        }
    }

    [Flags]
    public enum AxisMask
    {
        None = 0,
        X = 1,
        Y = 2,
        Z = 4,
    }
}

// The binder of a model's data, which an effect's binder excludes.
public class ModelInfoData : FGDKit.Base.MonoBehaviourBinder
{
    protected override Func<FGDKit.Base.BaseMonoBehaviourBinder, MonoBehaviour> GetInitHook()
    {
        return null;
    }
}
