/*
 * Carries one package's menu entry as a data contract with three string members, serialized under
 * the camelCase names given in each DataMember attribute. The properties only store and return
 * their fields, so null values pass through unchanged and members missing from the input stay
 * null.
 */
using System.Runtime.Serialization;

namespace App.Maintenance
{
    [DataContract]
    internal class PackageMenuInfo
    {
        private string localName;

        private string packageName;

        private string menuName;

        [DataMember(Name = "localName")]
        internal string LocalName
        {
            get
            {
                return this.localName;
            }
            set
            {
                this.localName = value;
            }
        }

        /// <summary>
        /// Uses the same data key, packageName, as InstalledAppInfo.PackageName.
        /// </summary>
        [DataMember(Name = "packageName")]
        internal string PackageName
        {
            get
            {
                return this.packageName;
            }
            set
            {
                this.packageName = value;
            }
        }

        [DataMember(Name = "menuName")]
        internal string MenuName
        {
            get
            {
                return this.menuName;
            }
            set
            {
                this.menuName = value;
            }
        }
    }
}
