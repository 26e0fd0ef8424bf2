/*
 * Keeps a table from each PageKey to a delegate that builds a WPF UserControl from an optional,
 * untyped parameter. The static constructor fills the table with the built-in pages. Register can
 * add or replace entries later. Create and TryCreate look up the key and hand the parameter to
 * that key's delegate, and each delegate decides how to read it. For device pages,
 * TryGetDevicePageKey first maps a DeviceType to its PageKey, and the caller then passes the
 * DeviceModel as the parameter.
 */
using System;
using RenroRix.ControlCenter.Services;
using RenroRix.ControlCenter.Views;
using System.Collections.Generic;
using System.Windows.Controls;
using RenroRix.ControlCenter.Views.SubViews;

namespace RenroRix.ControlCenter.Models
{
    /// <summary>
    /// 页面工厂类：提供统一的创建用户控件实例的方法
    /// </summary>
    public static class PageFactory
    {
        /// <summary>
        /// 页面类型到构造函数的映射字典
        /// </summary>
        private static readonly Dictionary<PageKey, Func<object?, UserControl>> _factories;

        /// <summary>
        /// Runs once before any PageFactory member is first used, so the built-in keys exist before
        /// any Create, TryCreate or outside Register call; a later Register for the same key
        /// replaces the built-in entry.
        /// </summary>
        static PageFactory()
        {
            _factories = new Dictionary<PageKey, Func<object?, UserControl>>();

            // 注册各类型页面
            // 按 PageKey 进行统一路由注册
            // 部分页面不需要 parameter，替换为 _ 占位
            Register(PageKey.DeviceCenter, p => new DeviceCenterListPage(p is DeviceListClusterType t ? t : default));
            // Device pages cast the parameter straight to DeviceModel, so callers must pass the
            // device; a parameter of another type makes the cast throw inside Create.
            Register(PageKey.DevicePhone, p => new PhoneDevicePage((DeviceModel)p!));
            Register(PageKey.DevicePad, p => new PadDevicePage((DeviceModel)p!));
            Register(PageKey.DeviceTV, p => new TVDevicePage((DeviceModel)p!));
            Register(PageKey.DeviceEarphone, p => new EarphoneDevicePage((DeviceModel)p!));
            Register(PageKey.DeviceCar, p => new CarDevicePage((DeviceModel)p!));
            // Uses the parameterless overload, so any parameter passed for this key is ignored.
            Register<NoiseSuppressionPage>(PageKey.NoiseSuppression);
            // Uses the EyeProtectionService when one is passed; any other parameter, null
            // included, falls back to the parameterless constructor.
            Register(PageKey.EyeProtection, parameter => parameter is EyeProtectionService service
                ? new EyeProtectionPage(service)
                : new EyeProtectionPage());
            // A null or non-matching parameter becomes an empty collection, so the page always
            // gets a sequence.
            Register(PageKey.PadShareEdge, p => new PadShareEdgePage(p as IEnumerable<DeviceModel> ?? []));
            // Only a boxed true yields true; null, false or any other object yields false.
            Register(PageKey.PadShareEdgeTeaching, p => new PadShareEdgeTeachingPage(p is true));
        }

        /// <summary>
        /// 注册页面工厂方法
        /// </summary>
        /// <typeparam name="T">页面类型</typeparam>
        /// <param name="key">页面类型标识</param>
        public static void Register<T>(PageKey key)
            where T : UserControl, new()
        {
            // Assigning through the indexer overwrites an earlier delegate for the key instead of
            // throwing on duplicates; every call builds a new T.
            _factories[key] = _ => new T();
        }

        /// <summary>
        /// 注册页面工厂方法（包含参数）
        /// </summary>
        /// <typeparam name="T">页面类型</typeparam>
        /// <param name="key">页面类型标识</param>
        /// <param name="factory">工厂方法</param>
        public static void Register<T>(PageKey key, Func<object?, T> factory)
            where T : UserControl
        {
            // The wrapper adapts the typed factory to the stored UserControl signature; like the
            // other overload, it replaces an existing entry for the key.
            _factories[key] = p => factory(p);
        }

        /// <summary>
        /// 创建页面实例
        /// </summary>
        /// <param name="key">页面类型标识</param>
        /// <param name="parameter">可选的页面初始化参数</param>
        /// <returns>页面实例</returns>
        /// <exception cref="ArgumentOutOfRangeException">未注册的页面类型</exception>
        public static UserControl Create(PageKey key, object? parameter = null)
        {
            if (_factories.TryGetValue(key, out var factory))
            {
                // Exceptions from the page constructor or from a parameter cast reach the caller
                // unchanged.
                return factory(parameter);
            }
            // The unregistered key is reported as the exception's actual value.
            throw new ArgumentOutOfRangeException(nameof(key), key, "未注册的页面");
        }

        /// <summary>
        /// 尝试创建页面实例
        /// </summary>
        /// <param name="key">页面类型标识</param>
        /// <param name="page">创建结果</param>
        /// <param name="parameter">可选的页面初始化参数</param>
        /// <returns>是否创建成功</returns>
        public static bool TryCreate(PageKey key, out UserControl page,
                                     object? parameter = null)
        {
            if (_factories.TryGetValue(key, out var factory))
            {
                // Only a missing key turns into false; failures inside the factory still throw.
                page = factory(parameter);
                return true;
            }
            // On false the out value is null despite the non-nullable type, so callers must check
            // the return value before using page.
            page = null!;
            return false;
        }
        /// <summary>
        /// 根据设备类型获取页面类型标识
        /// </summary>
        /// <param name="deviceType">设备类型</param>
        /// <returns>页面类型标识</returns>
        public static PageKey GetDevicePageKey(DeviceType deviceType)
        {
            // Example: DeviceType.TV resolves to PageKey.DeviceTV; a type with no case makes
            // TryGetDevicePageKey return false, and this method then throws.
            if (TryGetDevicePageKey(deviceType, out var pageKey))
            {
                return pageKey;
            }
            throw new ArgumentOutOfRangeException(nameof(deviceType), deviceType, "未注册的设备类型");
        }

        /// <summary>
        /// 尝试根据设备类型获取页面类型标识
        /// </summary>
        /// <param name="deviceType">设备类型</param>
        /// <param name="pageKey">页面类型标识</param>
        /// <returns>是否获取成功</returns>
        public static bool TryGetDevicePageKey(DeviceType deviceType, out PageKey pageKey)
        {
            switch (deviceType)
            {
                case DeviceType.Phone:
                    pageKey = PageKey.DevicePhone;
                    return true;
                case DeviceType.Pad:
                    pageKey = PageKey.DevicePad;
                    return true;
                case DeviceType.TV:
                    pageKey = PageKey.DeviceTV;
                    return true;
                case DeviceType.Earphone:
                    pageKey = PageKey.DeviceEarphone;
                    return true;
                case DeviceType.Car:
                    pageKey = PageKey.DeviceCar;
                    return true;
                default:
                    // DeviceCenter is assigned only because an out parameter must be set; callers
                    // should go by the false result, not this value.
                    pageKey = PageKey.DeviceCenter;
                    return false;
            }
        }
    }

}
