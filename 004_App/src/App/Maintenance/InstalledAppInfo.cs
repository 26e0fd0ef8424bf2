/*
 * Holds one installed package's details as a data contract, so a DataContractSerializer can read
 * or write it under the fixed member names set in each DataMember attribute. Each property only
 * stores and returns its backing field with no checks, so null strings and false flags pass
 * through unchanged. The attributes sit on internal properties, which the serializer still handles
 * because it selects members by the attribute, not by visibility. Members missing from the input
 * keep their default values, since none is marked required.
 */
using System.Runtime.Serialization;

namespace App.Maintenance
{
    [DataContract]
    internal class InstalledAppInfo
    {
        private string packageName;

        private string versionNo;

        private string startUp;

        private bool hasGetMenu;

        private string unstallPath;

        private string iconPath;

        private string startRsUp;

        private string installDate;

        private string publisher;

        private bool isSilentUninstall;

        private string silentUninstallParams;

        /// <summary>
        /// The serialized names mix casing (packageName, StartUp, UnstallPath, isSilentUninstall),
        /// so each Name string must match the data's keys exactly; changing one stops that member
        /// from being read from existing data.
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

        [DataMember(Name = "versionNo")]
        internal string VersionNo
        {
            get
            {
                return this.versionNo;
            }
            set
            {
                this.versionNo = value;
            }
        }

        [DataMember(Name = "StartUp")]
        internal string StartUp
        {
            get
            {
                return this.startUp;
            }
            set
            {
                this.startUp = value;
            }
        }

        /// <summary>
        /// Stays false when the member is absent from the input, because the serializer leaves
        /// unfilled fields at their defaults.
        /// </summary>
        [DataMember(Name = "HasGetMenu")]
        internal bool HasGetMenu
        {
            get
            {
                return this.hasGetMenu;
            }
            set
            {
                this.hasGetMenu = value;
            }
        }

        [DataMember(Name = "UnstallPath")]
        internal string UnstallPath
        {
            get
            {
                return this.unstallPath;
            }
            set
            {
                this.unstallPath = value;
            }
        }

        [DataMember(Name = "iconPath")]
        internal string IconPath
        {
            get
            {
                return this.iconPath;
            }
            set
            {
                this.iconPath = value;
            }
        }

        [DataMember(Name = "StartRsUp")]
        internal string StartRsUp
        {
            get
            {
                return this.startRsUp;
            }
            set
            {
                this.startRsUp = value;
            }
        }

        /// <summary>
        /// Kept as a string, so whatever date format the data holds passes through unparsed.
        /// </summary>
        [DataMember(Name = "InstallDate")]
        internal string InstallDate
        {
            get
            {
                return this.installDate;
            }
            set
            {
                this.installDate = value;
            }
        }

        [DataMember(Name = "Publisher")]
        internal string Publisher
        {
            get
            {
                return this.publisher;
            }
            set
            {
                this.publisher = value;
            }
        }

        /// <summary>
        /// Nothing here ties SilentUninstallParams to this flag, so either can be set without the
        /// other.
        /// </summary>
        [DataMember(Name = "isSilentUninstall")]
        internal bool IsSilentUninstall
        {
            get
            {
                return this.isSilentUninstall;
            }
            set
            {
                this.isSilentUninstall = value;
            }
        }

        [DataMember(Name = "silentUninstallParams")]
        internal string SilentUninstallParams
        {
            get
            {
                return this.silentUninstallParams;
            }
            set
            {
                this.silentUninstallParams = value;
            }
        }
    }
}
