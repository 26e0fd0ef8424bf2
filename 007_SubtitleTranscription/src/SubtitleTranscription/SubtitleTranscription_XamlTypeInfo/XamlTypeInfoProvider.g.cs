// Written by hand in place of what the XAML compiler generates into XamlTypeInfo.g.cs (it can't run here):
// App answers the XAML parser's type questions for this program's types (SubtitleZone used in MainWindow.xaml and
// the classes that bindings read) by reflection, and hands the WinUI controls' own types on to their provider.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;

namespace SubtitleTranscription
{
    public partial class App : IXamlMetadataProvider
    {
        private SubtitleTranscription_XamlTypeInfo.XamlTypeInfoProvider _provider;

        private SubtitleTranscription_XamlTypeInfo.XamlTypeInfoProvider Provider
        {
            get { return _provider ??= new SubtitleTranscription_XamlTypeInfo.XamlTypeInfoProvider(); }
        }

        public IXamlType GetXamlType(Type type)
        {
            return Provider.GetXamlTypeByType(type);
        }

        public IXamlType GetXamlType(string fullName)
        {
            return Provider.GetXamlTypeByName(fullName);
        }

        public XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return Array.Empty<XmlnsDefinition>();
        }
    }
}

namespace SubtitleTranscription.SubtitleTranscription_XamlTypeInfo
{
    internal class XamlTypeInfoProvider
    {
        private readonly Dictionary<Type, IXamlType> _xamlTypeCache = new();
        private readonly IXamlMetadataProvider[] _otherProviders = { new Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider() };
        private readonly Assembly _assembly = typeof(App).Assembly;

        public IXamlType GetXamlTypeByType(Type type)
        {
            if (type == null)
            {
                return null;
            }
            if (type.Assembly == _assembly)
            {
                return GetMemberXamlType(type);
            }
            return _otherProviders.Select(p => p.GetXamlType(type)).FirstOrDefault(t => t != null);
        }

        public IXamlType GetXamlTypeByName(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }
            Type type = _assembly.GetTypes().FirstOrDefault(t => XamlUserType.XamlName(t) == typeName);
            if (type != null)
            {
                return GetMemberXamlType(type);
            }
            return _otherProviders.Select(p => p.GetXamlType(typeName)).FirstOrDefault(t => t != null);
        }

        /// <summary>
        /// 本程序的类型给出 XamlUserType，框架和系统类型（基类、属性类型）给出 XamlSystemBaseType
        /// </summary>
        public IXamlType GetMemberXamlType(Type type)
        {
            lock (_xamlTypeCache)
            {
                if (!_xamlTypeCache.TryGetValue(type, out IXamlType xamlType))
                {
                    xamlType = type.Assembly == _assembly ? new XamlUserType(this, type) : new XamlSystemBaseType(type);
                    _xamlTypeCache[type] = xamlType;
                }
                return xamlType;
            }
        }
    }

    internal class XamlSystemBaseType : IXamlType
    {
        private readonly Type _underlyingType;

        public XamlSystemBaseType(Type underlyingType)
        {
            _underlyingType = underlyingType;
        }

        public string FullName
        {
            get
            {
                return Type.GetTypeCode(_underlyingType) switch
                {
                    TypeCode.String => "String",
                    TypeCode.Int32 => "Int32",
                    TypeCode.Boolean => "Boolean",
                    TypeCode.Double => "Double",
                    _ => _underlyingType == typeof(object) ? "Object" : _underlyingType.FullName,
                };
            }
        }

        public Type UnderlyingType { get { return _underlyingType; } }

        public virtual IXamlType BaseType { get { throw new NotImplementedException(); } }
        public virtual IXamlType BoxedType { get { throw new NotImplementedException(); } }
        public virtual IXamlMember ContentProperty { get { throw new NotImplementedException(); } }
        public virtual bool IsArray { get { throw new NotImplementedException(); } }
        public virtual bool IsCollection { get { throw new NotImplementedException(); } }
        public virtual bool IsConstructible { get { throw new NotImplementedException(); } }
        public virtual bool IsDictionary { get { throw new NotImplementedException(); } }
        public virtual bool IsMarkupExtension { get { throw new NotImplementedException(); } }
        public virtual bool IsBindable { get { throw new NotImplementedException(); } }
        public virtual IXamlType ItemType { get { throw new NotImplementedException(); } }
        public virtual IXamlType KeyType { get { throw new NotImplementedException(); } }
        public virtual object ActivateInstance() { throw new NotImplementedException(); }
        public virtual IXamlMember GetMember(string name) { throw new NotImplementedException(); }
        public virtual void AddToVector(object instance, object value) { throw new NotImplementedException(); }
        public virtual void AddToMap(object instance, object key, object value) { throw new NotImplementedException(); }
        public virtual object CreateFromString(string value) { throw new NotImplementedException(); }
        public virtual void RunInitializer() { throw new NotImplementedException(); }
    }

    internal class XamlUserType : IXamlType
    {
        private readonly XamlTypeInfoProvider _provider;
        private readonly Type _underlyingType;
        private readonly Activator _activator;
        private readonly Dictionary<string, IXamlMember> _members = new();

        public XamlUserType(XamlTypeInfoProvider provider, Type underlyingType)
        {
            _provider = provider;
            _underlyingType = underlyingType;
            if (!underlyingType.IsAbstract && underlyingType.GetConstructor(Type.EmptyTypes) != null)
            {
                _activator = () => global::System.Activator.CreateInstance(underlyingType);
            }
        }

        public static string XamlName(Type type)
        {
            return type.FullName?.Replace('+', '.');
        }

        public string FullName { get { return XamlName(_underlyingType); } }
        public Type UnderlyingType { get { return _underlyingType; } }
        public IXamlType BaseType { get { return _underlyingType.BaseType == null || _underlyingType.IsEnum ? null : _provider.GetMemberXamlType(_underlyingType.BaseType); } }
        public IXamlType BoxedType { get { return null; } }
        public IXamlMember ContentProperty { get { return null; } }
        public bool IsArray { get { return false; } }
        public bool IsCollection { get { return false; } }
        public bool IsConstructible { get { return _activator != null; } }
        public bool IsDictionary { get { return false; } }
        public bool IsMarkupExtension { get { return false; } }
        public bool IsBindable { get { return true; } }
        public IXamlType ItemType { get { return null; } }
        public IXamlType KeyType { get { return null; } }

        public object ActivateInstance()
        {
            return _activator();
        }

        public IXamlMember GetMember(string name)
        {
            lock (_members)
            {
                if (!_members.TryGetValue(name, out IXamlMember member))
                {
                    PropertyInfo property = _underlyingType.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                    member = property == null ? null : new XamlMember(_provider, this, property);
                    _members[name] = member;
                }
                return member;
            }
        }

        public void AddToVector(object instance, object value) { throw new NotImplementedException(); }
        public void AddToMap(object instance, object key, object value) { throw new NotImplementedException(); }

        public object CreateFromString(string value)
        {
            if (_underlyingType.IsEnum)
            {
                return Enum.Parse(_underlyingType, value);
            }
            throw new ArgumentException(value, FullName);
        }

        public void RunInitializer()
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(_underlyingType.TypeHandle);
        }
    }

    internal class XamlMember : IXamlMember
    {
        private readonly XamlTypeInfoProvider _provider;
        private readonly PropertyInfo _property;
        private readonly Getter _getter;
        private readonly Setter _setter;

        public XamlMember(XamlTypeInfoProvider provider, IXamlType targetType, PropertyInfo property)
        {
            _provider = provider;
            _property = property;
            TargetType = targetType;
            _getter = instance => property.GetValue(instance);
            if (property.CanWrite && property.SetMethod.IsPublic)
            {
                _setter = (instance, value) => property.SetValue(instance, value);
            }
            // 依赖属性按惯例有同名的静态字段 XxxProperty
            IsDependencyProperty = property.DeclaringType.GetField(property.Name + "Property", BindingFlags.Public | BindingFlags.Static)?.FieldType == typeof(DependencyProperty);
        }

        public string Name { get { return _property.Name; } }
        public IXamlType TargetType { get; }
        public IXamlType Type { get { return _provider.GetMemberXamlType(_property.PropertyType); } }
        public bool IsAttachable { get { return false; } }
        public bool IsDependencyProperty { get; }
        public bool IsReadOnly { get { return _setter == null; } }

        public object GetValue(object instance)
        {
            return _getter(instance);
        }

        public void SetValue(object instance, object value)
        {
            if (_setter == null)
            {
                throw new InvalidOperationException("GetValue only");
            }
            _setter(instance, value);
        }
    }
}
