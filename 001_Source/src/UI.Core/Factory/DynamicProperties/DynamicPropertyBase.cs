using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;

namespace UI.Core.Factory.DynamicProperties
{
    /// <summary>One configuration parameter: its current value, the value the device holds (committed) and its default.</summary>
    public abstract class DynamicPropertyBase
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly List<Action<object>> _dependencies = new List<Action<object>>();

        protected DynamicPropertyBase(int id)
        {
            Id = id;
        }

        public int Id { get; }

        /// <summary>The current value differs from the committed one.</summary>
        public abstract bool WasModified { get; }

        public abstract object GetValue();

        /// <summary>Changes the current value (an edit, not yet on the device).</summary>
        public abstract void UpdateValue(object value);

        /// <summary>Sets the current value and commits it (the device holds it).</summary>
        public void CommitValue(object value)
        {
            UpdateValue(value);
            Commit();
        }

        /// <summary>Commits the current value.</summary>
        public abstract void Commit();

        /// <summary>Sets the current value back to the default.</summary>
        public abstract void ResetToDefault();

        /// <summary>Makes <paramref name="defaultValue"/> the default and sets the current value to it.</summary>
        public abstract void ResetToDefault(object defaultValue);

        /// <summary>Adds an action that runs with the new value whenever the value changes.</summary>
        public void AddDependency(Action<object> dependency)
        {
            _dependencies.Add(dependency);
        }

        protected void OnValueChanged(object newValue)
        {
            foreach (var dependency in _dependencies)
            {
                try
                {
                    dependency(newValue);
                }
                catch (Exception e)
                {
                    Log.Error($"Dependency of parameter {Id} failed for value {newValue}", e);
                }
            }
        }
    }
}
