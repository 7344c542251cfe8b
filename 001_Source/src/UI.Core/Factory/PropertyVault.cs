using Configuration.Generator.Shared.XmlModels;
using FMB.Portation;
using log4net;
using SerialPortWrapper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Jalterex.Functional;
using Unity;
using UI.Core.Conventions;
using UI.Core.Device;
using UI.Core.EventMessenger;
using UI.Core.Factory.Controls;
using UI.Core.Factory.DynamicProperties;

namespace UI.Core.Factory
{
    public sealed class PropertyVault
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private bool _loadedFromDevice;

        private static readonly object Lock = new object();

        private static PropertyVault _default;

        private readonly Dictionary<int, Action<object>> _dependencies;

        private readonly IRuleDependencyCreator _ruleDependencyCreator;

        public static PropertyVault Default
        {
            get
            {
                if (_default != null)
                {
                    return _default;
                }

                lock (Lock)
                {
                    if (_default == null)
                    {
                        _default = new PropertyVault();
                    }
                }

                return _default;
            }
        }

        private readonly CurrentDevice _currentDevice = ResourceLocator.Find<CurrentDevice>("CurrentDevice", false);

        private readonly IEnumerable<int> _tstLockParameters = Enumerable.Range(303, 3);


        public Hashtable DynamicProperties { get; } = new Hashtable();

        public PropertyVault()
        {
            _dependencies = new Dictionary<int, Action<object>>();

            _ruleDependencyCreator = Container.DependencyFactory.Container.Resolve<IRuleDependencyCreator>();
        }

        public void Clear()
        {
            DynamicProperties.Clear();
            _loadedFromDevice = false;
        }

        public void Add(DynamicPropertyBase property)
        {
            if (DynamicProperties[property.Id] is DynamicPropertyBase _)
            {
                return;
            }

            DynamicProperties.Add(property.Id, property);
        }

        public void AssignRules(IEnumerable<PropertyRule> rules)
        {
            if (rules == null)
            {
                return;
            }

            foreach (var rule in rules)
            {
                if (!(DynamicProperties[rule.ParameterId] is DynamicPropertyBase currentProperty))
                {
                    continue;
                }

                foreach (var dependence in rule.Dependencies)
                {
                    if (!(DynamicProperties[dependence.ParameterId] is DynamicPropertyBase property))
                    {
                        continue;
                    }

                    var action = _ruleDependencyCreator.Create(rule.Value, dependence, currentProperty);

                    property.AddDependency(action);
                }
            }
        }

        public DynamicPropertyBase GenerateProperty(UiControl uiControl)
        {
            if (DynamicProperties[uiControl.ParameterId] is DynamicPropertyBase existingProperty)
            {
                return existingProperty;
            }

            try
            {
                switch (uiControl.ParameterType.ToLower(CultureInfo.InvariantCulture))
                {
                    case "object":
                        return HandleObjectDynamicPropertyGeneration(uiControl);

                    case "mac":
                    case "pin":
                    case "string":
                    case "lls":
                        return HandleStringDynamicPropertyGeneration(uiControl);

                    case "byte":
                        return HandleByteDynamicPropertyGeneration(uiControl);

                    case "int16":
                        return HandleInt16DynamicPropertyGeneration(uiControl);

                    case "uint16":
                        return HandleUInt16DynamicPropertyGeneration(uiControl);

                    case "int32":
                        return HandleInt32DynamicPropertyGeneration(uiControl);

                    case "uint32":
                        return HandleUInt32DynamicPropertyGeneration(uiControl);

                    case "int64":
                    case "bitmask":
                        return HandleInt64DynamicPropertyGeneration(uiControl);

                    case "uint64":
                        return HandleUInt64DynamicPropertyGeneration(uiControl);

                    case "float":
                        return HandleFloatDynamicPropertyGeneration(uiControl);

                    case "double":
                        return HandleDoubleDynamicPropertyGeneration(uiControl);

                    default:
                        return null;
                }
            }
            finally
            {
                var toRemove = new List<int>();
                foreach (var property in _dependencies)
                {
                    if (DynamicProperties[property.Key] is DynamicPropertyBase existing)
                    {
                        existing.AddDependency(property.Value);
                        toRemove.Add(property.Key);
                    }
                }

                foreach (var key in toRemove)
                {
                    _dependencies.Remove(key);
                }
            }
        }

        public void ClearDependenciesList()
        {
            _dependencies.Clear();
        }

        private void AddDependency(int parameterId, Action<object> dependency)
        {
            _dependencies[parameterId] = _dependencies.TryGetValue(parameterId, out var existing) ? existing + dependency : dependency;
        }

        private ObjectDynamicProperty HandleObjectDynamicPropertyGeneration(UiControl uiControl)
        {
            var property = PropertyObjectCreator.CreateObjectDynamicProperty(uiControl);
            DynamicProperties.Add(uiControl.ParameterId, property);

            Messenger.Instance.Register(property, x => x.Value, uiControl.ParameterId);

            return property;
        }

        private StringDynamicProperty HandleStringDynamicPropertyGeneration(UiControl uiControl)
        {
            var property = PropertyObjectCreator.CreateStringDynamicProperty(uiControl);
            DynamicProperties.Add(uiControl.ParameterId, property);
            var type = Controls.Generators.DetectControlType(uiControl);
            if (type != ControlType.Password)
            {
                Messenger.Instance.Register(property, x => x.Value, uiControl.ParameterId);
            }

            return property;
        }

        private ByteDynamicProperty HandleByteDynamicPropertyGeneration(UiControl uiControl)
        {
            var property = PropertyObjectCreator.CreateByteDynamicProperty(uiControl);
            DynamicProperties.Add(uiControl.ParameterId, property);

            if (uiControl.MinId != 0)
            {
                AddDependency(uiControl.MinId, min2 =>
                {
                    var calculatedMin = (byte)(uiControl.Min.Equals(decimal.MinValue) ? 0 : uiControl.Min);
                    property.MinValue = calculatedMin > (byte)min2
                                            ? calculatedMin
                                            : (byte)min2;
                });
            }
            if (uiControl.MaxId != 0)
            {
                AddDependency(uiControl.MaxId, max2 =>
                {
                    var calculatedMax = (byte)(uiControl.Max.Equals(decimal.MaxValue) ? byte.MaxValue : uiControl.Max);
                    property.MaxValue = calculatedMax < (byte)max2
                                            ? calculatedMax
                                            : (byte)max2;
                });
            }
            Messenger.Instance.Register(property, x => x.Value, uiControl.ParameterId);

            return property;
        }

        private Int16DynamicProperty HandleInt16DynamicPropertyGeneration(UiControl uiControl)
        {
            var property = PropertyObjectCreator.CreateInt16DynamicProperty(uiControl);
            DynamicProperties.Add(uiControl.ParameterId, property);

            if (uiControl.MinId != 0)
            {
                AddDependency(uiControl.MinId, min2 =>
                {
                    var calculatedMin = (short)(uiControl.Min.Equals(decimal.MinValue) ? short.MinValue : uiControl.Min);
                    property.MinValue = calculatedMin > (short)min2
                                            ? calculatedMin
                                            : (short)min2;
                });
            }
            if (uiControl.MaxId != 0)
            {
                AddDependency(uiControl.MaxId, max2 =>
                {
                    var calculatedMax = (short)(uiControl.Max.Equals(decimal.MaxValue) ? short.MaxValue : uiControl.Max);
                    property.MaxValue = calculatedMax < (short)max2
                                            ? calculatedMax
                                            : (short)max2;
                });
            }
            Messenger.Instance.Register(property, x => x.Value, uiControl.ParameterId);

            return property;
        }

        private UInt16DynamicProperty HandleUInt16DynamicPropertyGeneration(UiControl uiControl)
        {
            var property = PropertyObjectCreator.CreateUInt16DynamicProperty(uiControl);
            DynamicProperties.Add(uiControl.ParameterId, property);

            if (uiControl.MinId != 0)
            {
                AddDependency(uiControl.MinId, min2 =>
                {
                    var calculatedMin = (ushort)(uiControl.Min.Equals(decimal.MinValue) ? 0 : uiControl.Min);
                    property.MinValue = calculatedMin > (ushort)min2
                                            ? calculatedMin
                                            : (ushort)min2;
                });
            }
            if (uiControl.MaxId != 0)
            {
                AddDependency(uiControl.MaxId, max2 =>
                {
                    var calculatedMax = (ushort)(uiControl.Max.Equals(decimal.MaxValue) ? ushort.MaxValue : uiControl.Max);
                    property.MaxValue = calculatedMax < (ushort)max2
                                            ? calculatedMax
                                            : (ushort)max2;
                });
            }
            Messenger.Instance.Register(property, x => x.Value, uiControl.ParameterId);

            return property;
        }

        private Int32DynamicProperty HandleInt32DynamicPropertyGeneration(UiControl uiControl)
        {
            var property = PropertyObjectCreator.CreateInt32DynamicProperty(uiControl);
            DynamicProperties.Add(uiControl.ParameterId, property);

            if (uiControl.MinId != 0)
            {
                AddDependency(uiControl.MinId, min2 =>
                {
                    var calculatedMin = uiControl.Min.Equals(decimal.MinValue) ? int.MinValue : (int)uiControl.Min;
                    property.MinValue = calculatedMin > (int)min2
                                            ? calculatedMin
                                            : (int)min2;
                });
            }
            if (uiControl.MaxId != 0)
            {
                AddDependency(uiControl.MaxId, max2 =>
                {
                    var calculatedMax = uiControl.Max.Equals(decimal.MaxValue) ? int.MaxValue : (int)uiControl.Max;
                    property.MaxValue = calculatedMax < (int)max2
                                            ? calculatedMax
                                            : (int)max2;
                });
            }
            Messenger.Instance.Register(property, x => x.Value, uiControl.ParameterId);

            return property;
        }

        private UInt32DynamicProperty HandleUInt32DynamicPropertyGeneration(UiControl uiControl)
        {
            var property = PropertyObjectCreator.CreateUInt32DynamicProperty(uiControl);
            DynamicProperties.Add(uiControl.ParameterId, property);

            if (uiControl.MinId != 0)
            {
                AddDependency(uiControl.MinId, min2 =>
                {
                    var calculatedMin = uiControl.Min.Equals(decimal.MinValue) ? uint.MinValue : (uint)uiControl.Min;
                    property.MinValue = calculatedMin > (uint)min2
                                            ? calculatedMin
                                            : (uint)min2;
                });

            }
            if (uiControl.MaxId != 0)
            {
                AddDependency(uiControl.MaxId, max2 =>
                {
                    var calculatedMax = uiControl.Max.Equals(decimal.MaxValue) ? uint.MaxValue : (uint)uiControl.Max;
                    property.MaxValue = calculatedMax < (uint)max2
                                            ? calculatedMax
                                            : (uint)max2;
                });

            }
            Messenger.Instance.Register(property, x => x.Value, uiControl.ParameterId);

            return property;
        }

        private Int64DynamicProperty HandleInt64DynamicPropertyGeneration(UiControl uiControl)
        {
            var property = PropertyObjectCreator.CreateInt64DynamicProperty(uiControl);
            DynamicProperties.Add(uiControl.ParameterId, property);

            if (uiControl.MinId != 0)
            {
                AddDependency(uiControl.MinId, min2 =>
                {
                    var calculatedMin = uiControl.Min.Equals(decimal.MinValue) ? long.MinValue : (long)uiControl.Min;
                    property.MinValue = calculatedMin > (long)min2
                                            ? calculatedMin
                                            : (long)min2;
                });
            }
            if (uiControl.MaxId != 0)
            {
                AddDependency(uiControl.MaxId, max2 =>
                {
                    var calculatedMax = uiControl.Max.Equals(decimal.MaxValue) ? long.MaxValue : (long)uiControl.Max;
                    property.MaxValue = calculatedMax < (long)max2
                                            ? calculatedMax
                                            : (long)max2;
                });
            }
            Messenger.Instance.Register(property, x => x.Value, uiControl.ParameterId);

            return property;
        }

        private UInt64DynamicProperty HandleUInt64DynamicPropertyGeneration(UiControl uiControl)
        {
            var property = PropertyObjectCreator.CreateUInt64DynamicProperty(uiControl);
            DynamicProperties.Add(uiControl.ParameterId, property);

            if (uiControl.MinId != 0)
            {
                AddDependency(uiControl.MinId, min2 =>
                {
                    var calculatedMin = uiControl.Min.Equals(decimal.MinValue) ? ulong.MinValue : (ulong)uiControl.Min;
                    property.MinValue = calculatedMin > (ulong)min2
                                            ? calculatedMin
                                            : (ulong)min2;
                });
            }
            if (uiControl.MaxId != 0)
            {
                AddDependency(uiControl.MaxId, max2 =>
                {
                    var calculatedMax = uiControl.Max.Equals(decimal.MaxValue) ? ulong.MaxValue : (ulong)uiControl.Max;
                    property.MaxValue = calculatedMax < (ulong)max2
                                            ? calculatedMax
                                            : (ulong)max2;
                });
            }
            Messenger.Instance.Register(property, x => x.Value, uiControl.ParameterId);

            return property;
        }

        private FloatDynamicProperty HandleFloatDynamicPropertyGeneration(UiControl uiControl)
        {
            var property = PropertyObjectCreator.CreateFloatDynamicProperty(uiControl);
            DynamicProperties.Add(uiControl.ParameterId, property);

            if (uiControl.MinId != 0)
            {
                AddDependency(uiControl.MinId, min2 =>
                {
                    var calculatedMin = uiControl.Min.Equals(decimal.MinValue) ? float.MinValue : (float)uiControl.Min;
                    property.MinValue = calculatedMin > (float)min2
                                            ? calculatedMin
                                            : (float)min2;
                });
            }
            if (uiControl.MaxId != 0)
            {
                AddDependency(uiControl.MaxId, max2 =>
                {
                    var calculatedMax = uiControl.Max.Equals(decimal.MaxValue) ? float.MaxValue : (float)uiControl.Max;
                    property.MaxValue = calculatedMax < (float)max2
                                            ? calculatedMax
                                            : (float)max2;
                });
            }
            Messenger.Instance.Register(property, x => x.Value, uiControl.ParameterId);

            return property;
        }

        private DoubleDynamicProperty HandleDoubleDynamicPropertyGeneration(UiControl uiControl)
        {
            var property = PropertyObjectCreator.CreateDoubleDynamicProperty(uiControl);
            DynamicProperties.Add(uiControl.ParameterId, property);

            if (uiControl.MinId != 0)
            {
                AddDependency(uiControl.MinId, min2 =>
                {
                    var calculatedMin = (double)uiControl.Min;
                    property.MinValue = calculatedMin > (double)min2
                                            ? calculatedMin
                                            : (double)min2;
                });
            }
            if (uiControl.MaxId != 0)
            {
                AddDependency(uiControl.MaxId, max2 =>
                {
                    var calculatedMax = (double)uiControl.Max;
                    property.MaxValue = calculatedMax < (double)max2
                                            ? calculatedMax
                                            : (double)max2;
                });
            }
            Messenger.Instance.Register(property, x => x.Value, uiControl.ParameterId);

            return property;
        }


        public DynamicPropertyBase GenerateProperty(int parameterId, UiControl uiControl, object defaultValue)
        {
            uiControl.ParameterId = parameterId;
            var retVal = GenerateProperty(uiControl);
            if (retVal == null)
            {
                return null;
            }

            if (!string.IsNullOrEmpty(uiControl.Default))
            {
                return retVal;
            }

            retVal.ResetToDefault(defaultValue);
            retVal.Commit();

            return retVal;
        }

        public Result<Dictionary<int, object>> ResolveChanges()
        {
            var retVal = new Dictionary<int, object>();
            foreach (DictionaryEntry vaultEntry in DynamicProperties)
            {
                if (!(vaultEntry.Value is DynamicPropertyBase dynamicProperty))
                {
                    continue;
                }

                if (_loadedFromDevice && !dynamicProperty.WasModified)
                {
                    continue;
                }

                var value = dynamicProperty.GetValue();
                Log.DebugFormat("{0} changed to {1}", dynamicProperty.Id, value);
                retVal.Add(dynamicProperty.Id, value);
            }

            return Result.Ok(retVal);
        }

        public Result UpdateVault(Dictionary<int, object> propertyValues)
        {
            foreach (var item in propertyValues)
            {
                (DynamicProperties[item.Key] as DynamicPropertyBase)?.CommitValue(item.Value);
            }

            _loadedFromDevice = true;
            return Result.Ok();
        }

        public Result UpdateProperty(int key, object value)
        {
            if (DynamicProperties.ContainsKey(key))
            {
                (DynamicProperties[key] as DynamicPropertyBase)?.UpdateValue(value);
            }
            return Result.Ok();
        }

        public async Task<Result> UpdatePropertyVaultWithNewValues(IEnumerable<ResponseValue> parameters)
        {
            Result retVal = Result.Ok();
            var list = parameters.ToList();
            foreach (var item in list)
            {
                (DynamicProperties[Convert.ToInt32(item.Key)] as DynamicPropertyBase)?.ResetToDefault();
            }

            foreach (var item in list)
            {
                (DynamicProperties[Convert.ToInt32(item.Key)] as DynamicPropertyBase)?.CommitValue(item.Value);
            }

            foreach (var item in list)
            {
                (DynamicProperties[Convert.ToInt32(item.Key)] as DynamicPropertyBase)?.CommitValue(item.Value);
            }

            _loadedFromDevice = true;
            return await Task.FromResult(retVal);
        }

        public Result SetProperties(ConfigurationPortation portation)
        {
            var retVal = Result.Ok();

            foreach (var property in DynamicProperties.Values)
            {
                ((DynamicPropertyBase)property).ResetToDefault();
            }

            foreach (var portationItem in portation.ConfigurationPortationItems)
            {
                (DynamicProperties[portationItem.Id] as DynamicPropertyBase)?.UpdateValue(portationItem.Value);
            }

            foreach (var portationItem in portation.ConfigurationPortationItems)
            {
                (DynamicProperties[portationItem.Id] as DynamicPropertyBase)?.UpdateValue(portationItem.Value);
            }

            ResolveConfigurationExceptions(portation);

            return retVal;
        }

        private void ResolveConfigurationExceptions(ConfigurationPortation portation)
        {
            if (DynamicProperties[138] is DynamicPropertyBase digitalOut2Mode)
            {
                var io5 = portation.ConfigurationPortationItems.FirstOrDefault(x => x.Id == 100);
                var hasIo5 = io5 != null;
                var hasDigitalOut2Mode = portation.ConfigurationPortationItems.FirstOrDefault(x => x.Id == 138) != null;
                if (hasIo5 && !hasDigitalOut2Mode)
                {
                    if (int.TryParse(io5.Value, out var portationValueC2))
                    {
                        var calculatedValueC2 = 1 << portationValueC2;
                        digitalOut2Mode.UpdateValue(calculatedValueC2);
                    }
                }
            }
        }

        public Result<Dictionary<int, object>> GetCurrentValues()
        {
            var result = new Dictionary<int, object>();
            foreach (DictionaryEntry vaultEntry in DynamicProperties)
            {
                if (!(vaultEntry.Value is DynamicPropertyBase dynamicProperty))
                {
                    continue;
                }

                result.Add(dynamicProperty.Id, dynamicProperty.GetValue());
            }

            // TST100 lock parameters
            if (!_currentDevice.StatusProtocolFeatures.HasFlag(StatusProtocolFeatures.Tst100LockFunctionality))
            {
                result
                    .Where(x => _tstLockParameters.Any(y => y == x.Key))
                    .Select(x => x.Key)
                    .ToList()
                    .ForEach(entry =>
                    {
                        result.Remove(entry);
                    });
            }

            return Result.Ok(result);
        }

        public void CommitAll()
        {
            foreach (var item in DynamicProperties.Values.OfType<DynamicPropertyBase>())
            {
                item.CommitValue(item.GetValue());
            }
        }
    }
}
