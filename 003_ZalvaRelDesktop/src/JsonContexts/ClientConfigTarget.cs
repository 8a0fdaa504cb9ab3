/*
 * Describes one client configuration export target: its id, config file path, ExportTarget format,
 * the property name used for the URL, and flags that shape the written entry. There are two
 * constructors. One takes literal display text and installation steps; the other takes localizer
 * resource ids. Each fills only its own pair of fields and leaves the other pair null. DisplayName
 * and InstallationSteps check the resource-id fields first and look text up through
 * Localizer.Service on every read, not at construction. All other properties return constructor
 * values unchanged.
 */
using System.Collections.Generic;
using System.Linq;

namespace JsonContexts
{
    internal sealed record ClientConfigTarget
    {
        private readonly string _displayName;
        private readonly IReadOnlyList<string>? _installationSteps;
        /// <summary>
        /// Set only by the resource-id constructor; its HasValue decides whether DisplayName
        /// localizes or returns _displayName.
        /// </summary>
        private readonly int? _displayNameResourceId;
        /// <summary>
        /// When non-null this wins over _installationSteps, and each read maps it through the
        /// localizer.
        /// </summary>
        private readonly IReadOnlyList<int>? _installationStepResourceIds;
        private readonly string _id;
        private readonly string _configPath;
        private readonly ExportTarget _format;
        private readonly string _urlPropertyName;
        private readonly bool _remoteServerType;
        private readonly bool _includeEnabledFlag;
        private readonly bool _includeDisabledFlag;
        private readonly bool _includeAutoApproveArray;

        /// <summary>
        /// Literal-text constructor: both resource-id fields stay null, so the getters return the
        /// given strings. urlPropertyName defaults to "url" and every flag defaults to false.
        /// </summary>
        public ClientConfigTarget(
            string id,
            string displayName,
            string configPath,
            ExportTarget format,
            string urlPropertyName = "url",
            bool remoteServerType = false,
            bool includeEnabledFlag = false,
            bool includeDisabledFlag = false,
            bool includeAutoApproveArray = false,
            IReadOnlyList<string>? InstallationSteps = null
        )
        {
            _id = id;
            _displayName = displayName;
            _configPath = configPath;
            _format = format;
            _urlPropertyName = urlPropertyName;
            _remoteServerType = remoteServerType;
            _includeEnabledFlag = includeEnabledFlag;
            _includeDisabledFlag = includeDisabledFlag;
            _includeAutoApproveArray = includeAutoApproveArray;
            _installationSteps = InstallationSteps;
        }

        /// <summary>
        /// Resource-id constructor: _displayName and _installationSteps stay null, but the getters
        /// never fall back to them because the resource-id fields take precedence.
        /// </summary>
        public ClientConfigTarget(
            string id,
            int displayNameResourceId,
            string configPath,
            ExportTarget format,
            string urlPropertyName = "url",
            bool remoteServerType = false,
            bool includeEnabledFlag = false,
            bool includeDisabledFlag = false,
            bool includeAutoApproveArray = false,
            IReadOnlyList<int>? installationStepResourceIds = null
        )
        {
            _id = id;
            _displayNameResourceId = displayNameResourceId;
            _configPath = configPath;
            _format = format;
            _urlPropertyName = urlPropertyName;
            _remoteServerType = remoteServerType;
            _includeEnabledFlag = includeEnabledFlag;
            _includeDisabledFlag = includeDisabledFlag;
            _includeAutoApproveArray = includeAutoApproveArray;
            _installationStepResourceIds = installationStepResourceIds;
        }

        public string Id
        {
            get { return _id; }
        }

        public string DisplayName
        {
            get
            {
                // A target built from a resource id returns localized text. A target built from a
                // null display string returns an empty string, never null.
                return _displayNameResourceId.HasValue ? Localizer.Service.Get(_displayNameResourceId.Value) : _displayName ?? string.Empty;
            }
        }

        public string ConfigPath
        {
            get { return _configPath; }
        }

        public ExportTarget Format
        {
            get { return _format; }
        }

        public string UrlPropertyName
        {
            get { return _urlPropertyName; }
        }

        public bool RemoteServerType
        {
            get { return _remoteServerType; }
        }

        public bool IncludeEnabledFlag
        {
            get { return _includeEnabledFlag; }
        }

        public bool IncludeDisabledFlag
        {
            get { return _includeDisabledFlag; }
        }

        public bool IncludeAutoApproveArray
        {
            get { return _includeAutoApproveArray; }
        }

        public IReadOnlyList<string>? InstallationSteps
        {
            get
            {
                // Builds a new array from the resource ids on each call. Steps given as strings
                // are returned as stored. If neither list was supplied, the result is null.
                return (
                        _installationStepResourceIds is not null
                            ? _installationStepResourceIds
                                .Select(resourceId => Localizer.Service.Get(resourceId))
                                .ToArray()
                            : _installationSteps
                    );
            }
        }
    }
}
