/*
 * Lazy singleton that owns the UI and business dispatch objects. The first GetInstance call
 * constructs it, which creates a UIFunctionImplement and a BusinessImplement, and later calls
 * return that same instance. Both objects can be replaced through the properties.
 */
using SubtitleTranscription.UIManager;
using SubtitleTranscription.WorkManager;

namespace SubtitleTranscription
{
    public class InterfaceManager
    {
        /// <summary>
        /// 单实例对象
        /// </summary>
        private static InterfaceManager instance;

        /// <summary>
        /// UI调度对象
        /// </summary>
        private IUIFunction _uiFunction;

        /// <summary>
        /// 业务调度对象
        /// </summary>
        private IBusiness _businessFunction;

        /// <summary>
        /// 单实例获取切入口
        /// </summary>
        /// <returns></returns>
        public static InterfaceManager GetInstance()
        {
            // Created on first request rather than at type load, so the two implementations are
            // only built when something first asks for the manager.
            if (instance == null) {
                instance = new InterfaceManager();
            }
            return instance;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        private InterfaceManager()
        {
            _uiFunction = new UIFunctionImplement();
            _businessFunction = new BusinessImplement();
        }

        /// <summary>
        /// 获取和设置UI调度实现对象属性
        /// </summary>
        public IUIFunction UIFunction
        {
            get { return _uiFunction; }
            // Replacing the implementation affects every caller, since all of them reach it
            // through the one shared instance.
            set { _uiFunction = value; }
        }

        /// <summary>
        /// 获取和设置业务调度实现对象属性
        /// </summary>
        public IBusiness BusinessFunction
        {
            get { return _businessFunction; }
            set { _businessFunction = value; }
        }
    }
}
