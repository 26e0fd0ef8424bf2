/*
 * Defines the data-contract shapes that JSON responses are read into. Each class pairs a private
 * field with a property marked DataMember, and the name in each attribute is the exact JSON key
 * the serializer binds, whatever the property is called. StorePage is the outer block and nests
 * AppItem lists, one AppLink and a StoreAppInfo list. AppSummary, HotWord and SearchHint are the
 * element types fetched by SearchDataLoader. Keys absent from the JSON leave the field at its
 * default: null for strings and lists, 0 for numbers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace App.Maintenance
{
    /// <summary>
    /// 应用页面结构类
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [DataContract]
    internal class StorePage
    {
        /// <summary>
        ///  指示器
        /// </summary>
        private string indicator;

        /// <summary>
        /// Because the class carries DataContract, only members marked DataMember are read or
        /// written. The attribute sits on the property, so the serializer goes through this getter
        /// and setter, and the property being internal does not stop it.
        /// </summary>
        [DataMember(Name = "indicator")]
        internal string Indicator
        {
            get { return indicator; }
            set { indicator = value; }
        }

        /// <summary>
        /// 轮播图集合
        /// <see cref="AppItem"/>
        /// </summary>
        private List<AppItem> imageList;

        /// <summary>
        /// Read as a JSON array of AppItem objects. When the key is missing the list stays null
        /// rather than empty, so callers need a null check before iterating.
        /// </summary>
        [DataMember(Name = "imageList")]
        internal List<AppItem> ImageList
        {
            get { return imageList; }
            set { imageList = value; }
        }

        /// <summary>
        /// 控件标题
        /// </summary>
        private string title;

        /// <summary>
        /// StorePage and AppItem both map a title key, and each class reads only the one at its own
        /// nesting level in the JSON.
        /// </summary>
        [DataMember(Name = "title")]
        internal string Title
        {
            get { return title; }
            set { title = value; }
        }

        /// <summary>
        /// 文字位域
        /// </summary>
        private string align;

        [DataMember(Name = "align")]
        internal string Align
        {
            get { return align; }
            set { align = value; }
        }

        /// <summary>
        /// 链接标题
        /// </summary>
        private string linkTitle;

        [DataMember(Name = "linkTitle")]
        internal string LinkTitle
        {
            get { return linkTitle; }
            set { linkTitle = value; }
        }

        /// <summary>
        /// 链接类
        /// <see cref="AppLink"/>
        /// </summary>
        private AppLink linkAddress;

        /// <summary>
        /// Keys are matched exactly, so this property is filled only from a key spelled linkAddres
        /// as in the attribute. Any other spelling leaves LinkAddress null.
        /// </summary>
        [DataMember(Name = "linkAddres")]
        internal AppLink LinkAddress
        {
            get { return linkAddress; }
            set { linkAddress = value; }
        }

        /// <summary>
        /// 列表样式
        /// </summary>
        private string listStyle;

        [DataMember(Name = "listStyle")]
        internal string ListStyle
        {
            get { return listStyle; }
            set { listStyle = value; }
        }

        /// <summary>
        /// 列表应用
        /// <see cref="StoreAppInfo"/>
        /// </summary>
        private List<StoreAppInfo> appList;

        /// <summary>
        /// StoreAppInfo is the same type Plug.ToAppInfo converts into AppInfo, and a missing key
        /// leaves this list null.
        /// </summary>
        [DataMember(Name = "appList")]
        internal List<StoreAppInfo> AppList
        {
            get { return appList; }
            set { appList = value; }
        }

        /// <summary>
        /// 内容高度
        /// </summary>
        private string contentHeight;

        /// <summary>
        /// Held as a string, so code that needs a numeric height must parse it itself.
        /// </summary>
        [DataMember(Name = "contentHeight")]
        internal string ContentHeight
        {
            get { return contentHeight; }
            set { contentHeight = value; }
        }

        /// <summary>
        /// 固定列表
        /// </summary>
        private List<AppItem> fixedList;

        /// <summary>
        /// A second AppItem list alongside ImageList, bound to its own key. The two are filled
        /// independently and either may be null.
        /// </summary>
        [DataMember(Name = "fixedList")]
        internal List<AppItem> FixedList
        {
            get { return fixedList; }
            set { fixedList = value; }
        }
    }

    /// <summary>
    /// 应用插图类
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [DataContract]
    internal class AppItem
    {
        /// <summary>
        /// 插图链接
        /// </summary>
        private string url;

        /// <summary>
        /// AppItem repeats the type, appPageId, appId and link keys of AppLink, so the same JSON
        /// fields can be read at either level.
        /// </summary>
        [DataMember(Name = "url")]
        internal string Url
        {
            get { return url; }
            set { url = value; }
        }

        /// <summary>
        /// 插图标题
        /// </summary>
        private string title;

        [DataMember(Name = "title")]
        internal string Title
        {
            get { return title; }
            set { title = value; }
        }

        /// <summary>
        /// 插图页面id
        /// </summary>
        private string appPageId;

        [DataMember(Name = "appPageId")]
        internal string AppPageId
        {
            get { return appPageId; }
            set { appPageId = value; }
        }

        /// <summary>
        /// 插图类型
        /// </summary>
        private string type;

        [DataMember(Name = "type")]
        internal string Type
        {
            get { return type; }
            set { type = value; }
        }

        /// <summary>
        /// 插图链接
        /// </summary>
        private string link;

        [DataMember(Name = "link")]
        internal string Link
        {
            get { return link; }
            set { link = value; }
        }

        /// <summary>
        /// 插图应用id
        /// </summary>
        private string appId;

        [DataMember(Name = "appId")]
        internal string AppId
        {
            get { return appId; }
            set { appId = value; }
        }

        /// <summary>
        /// 启用（可点击）
        /// </summary>
        private string isEnable;

        /// <summary>
        /// isEnable is held as text, not as a bool, so the string the service sends is kept as it
        /// is and callers must interpret it themselves.
        /// </summary>
        [DataMember(Name = "isEnable")]
        internal string IsEnable
        {
            get { return isEnable; }
            set { isEnable = value; }
        }

        /// <summary>
        /// Bound to the linkTitle key, the same key StorePage uses for its own link title.
        /// </summary>
        private string linkTitle;

        [DataMember(Name = "linkTitle")]
        internal string LinkTitle
        {
            get { return linkTitle; }
            set { linkTitle = value; }
        }

        /// <summary>
        /// 插图应用图标
        /// </summary>
        private string iconImg;

        [DataMember(Name = "iconImg")]
        internal string IconImg
        {
            get { return iconImg; }
            set { iconImg = value; }
        }

        /// <summary>
        /// 插图应用大小
        /// </summary>
        private string sizeStr;

        /// <summary>
        /// sizeStr is a string while downloadNum below is a long, so only the download count is
        /// read as a JSON number.
        /// </summary>
        [DataMember(Name = "sizeStr")]
        internal string SizeStr
        {
            get { return sizeStr; }
            set { sizeStr = value; }
        }

        /// <summary>
        /// 应用下载量
        /// </summary>
        private long downloadNum;

        /// <summary>
        /// When the key is absent the count reads 0, which cannot be told apart from a real zero.
        /// </summary>
        [DataMember(Name = "downloadNum")]
        internal long DownloadNum
        {
            get { return downloadNum; }
            set { downloadNum = value; }
        }

        /// <summary>
        /// 应用版本号
        /// </summary>
        private string versionNo;

        [DataMember(Name = "versionNo")]
        internal string VersionNo
        {
            get { return versionNo; }
            set { versionNo = value; }
        }

        /// <summary>
        /// 应用包名
        /// </summary>
        private string packageName;

        [DataMember(Name = "packageName")]
        internal string PackageName
        {
            get { return packageName; }
            set { packageName = value; }
        }

        /// <summary>
        /// 应用分类
        /// </summary>
        private string classifyName;

        /// <summary>
        /// classifyName appears in both AppItem and AppSummary under the same key.
        /// </summary>
        [DataMember(Name = "classifyName")]
        internal string ClassifyName
        {
            get { return classifyName; }
            set { classifyName = value; }
        }
    }
    /// <summary>
    /// 插图链接类
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [DataContract]
    internal class AppLink
    {
        /// <summary>
        /// 图片类型
        /// </summary>
        private string type;

        /// <summary>
        /// AppLink is the object under StorePage's linkAddres key. Its four members are all
        /// strings, and any of them may be null when its key is missing.
        /// </summary>
        [DataMember(Name = "type")]
        internal string Type
        {
            get { return type; }
            set { type = value; }
        }

        /// <summary>
        /// 页面id
        /// </summary>
        private string appPageId;

        [DataMember(Name = "appPageId")]
        internal string AppPageId
        {
            get { return appPageId; }
            set { appPageId = value; }
        }

        /// <summary>
        /// 应用id
        /// </summary>
        private string appId;

        [DataMember(Name = "appId")]
        internal string AppId
        {
            get { return appId; }
            set { appId = value; }
        }

        /// <summary>
        /// 链接url
        /// </summary>
        private string link;

        [DataMember(Name = "link")]
        internal string Link
        {
            get { return link; }
            set { link = value; }
        }
    }

    /// <summary>
    /// 应用热门搜索类
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [DataContract]
    internal class TagBanner
    {
        /// <summary>
        /// 背景图
        /// </summary>
        private string bgUrl;

        /// <summary>
        /// TagBanner members are all strings bound by exact key, so a banner with no bgUrl key
        /// keeps BgUrl null.
        /// </summary>
        [DataMember(Name = "bgUrl")]
        internal string BgUrl
        {
            get { return bgUrl; }
            set { bgUrl = value; }
        }

        /// <summary>
        /// 标签名
        /// </summary>
        private string tagName;

        [DataMember(Name = "tagName")]
        internal string TagName
        {
            get { return tagName; }
            set { tagName = value; }
        }

        /// <summary>
        /// 标签标题
        /// </summary>
        private string tagTitle;

        [DataMember(Name = "tagTitle")]
        internal string TagTitle
        {
            get { return tagTitle; }
            set { tagTitle = value; }
        }

        /// <summary>
        /// 使用标签Id
        /// </summary>
        private string useTagId;

        [DataMember(Name = "useTagId")]
        internal string UseTagId
        {
            get { return useTagId; }
            set { useTagId = value; }
        }
    }

    /// <summary>
    ///  综合搜索类
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [DataContract]
    internal class AppSummary
    {
        /// <summary>
        /// 应用id
        /// </summary>
        private string appId;

        /// <summary>
        /// AppSummary is the element type of the list SearchDataLoader.LoadAppSummaries returns.
        /// Each entry carries only an id, a name, a category and an icon.
        /// </summary>
        [DataMember(Name = "appId")]
        internal string AppId
        {
            get { return appId; }
            set { appId = value; }
        }

        /// <summary>
        /// 应用名
        /// </summary>
        private string appName;

        [DataMember(Name = "appName")]
        internal string AppName
        {
            get { return appName; }
            set { appName = value; }
        }

        /// <summary>
        /// 应用分类
        /// </summary>
        private string classifyName;

        [DataMember(Name = "classifyName")]
        internal string ClassifyName
        {
            get { return classifyName; }
            set { classifyName = value; }
        }

        /// <summary>
        /// 应用图标
        /// </summary>
        private string iconImg;

        [DataMember(Name = "iconImg")]
        internal string IconImg
        {
            get { return iconImg; }
            set { iconImg = value; }
        }
    }

    /// <summary>
    /// 历史记录结构
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [DataContract]
    internal class HotWord
    {
        /// <summary>
        /// 搜索标签
        /// </summary>
        private int tagType;

        /// <summary>
        /// An int, so a tagType missing from the JSON reads as 0 and cannot be told apart from a 0
        /// that was sent.
        /// </summary>
        [DataMember(Name = "tagType")]
        internal int TagType
        {
            get { return tagType; }
            set { tagType = value; }
        }

        /// <summary>
        /// 搜索关键词
        /// </summary>
        private string word;

        [DataMember(Name = "word")]
        internal string Word
        {
            get { return word; }
            set { word = value; }
        }
    }

    /// <summary>
    /// SearchHint is the element type returned by SearchDataLoader.LoadSearchHints. It carries the
    /// same DataContract and AutoDual attributes as the other shapes.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [DataContract]
    internal class SearchHint
    {
        /// <summary>
        /// 简介
        /// </summary>
        private string introduction;

        [DataMember(Name = "introduction")]
        internal string Introduction
        {
            get { return introduction; }
            set { introduction = value; }
        }

        /// <summary>
        /// 搜索关键词
        /// </summary>
        private string word;

        /// <summary>
        /// word uses the same key as HotWord.Word, so one JSON object shape would fill the keyword
        /// of either class.
        /// </summary>
        [DataMember(Name = "word")]
        internal string Word
        {
            get { return word; }
            set { word = value; }
        }
    }
}
