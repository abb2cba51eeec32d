using System;
using System.Reflection;

namespace Continua.Modules.Builds.API.Repositories
{
    public class SpecialPlugInProperty
    {
        private object _value;
        private bool? _hasIndexParameters;
        private bool? _hasChanged;
        private bool? _urlHasChanged;

        private RepositoryPlugIn _currentPlugIn;
        private RepositoryPlugIn _originalPlugIn;

        public PropertyInfo PropertyInfo { get; set; }

        public bool RequiresReset { get; set; }
        public bool Identifying { get; set; }
        public bool IdentifyingUrl { get; set; }

        public string PermissionsRequired { get; set; }

        public object Value
        {
            get => _value;
            set
            {
                _value = value;
                ValueLoaded = true;
            }
        }

        public bool ValueLoaded { get; set; }

        public bool HasIndexParameters
        {
            get
            {
                if (!_hasIndexParameters.HasValue)
                {
                    var parameters = PropertyInfo.GetIndexParameters();
                    _hasIndexParameters = parameters != null && parameters.Length > 0;
                }

                return _hasIndexParameters.Value;
            }
        }

        public bool HasPropertyChanged(RepositoryPlugIn currentPlugIn, RepositoryPlugIn originalPlugIn, out bool urlHasChanged)
        {
            // start off by assuming false
            urlHasChanged = false;

            // if the selected plugins are the same we can use cached results
            if (ReferenceEquals(_currentPlugIn, currentPlugIn) &&
                ReferenceEquals(_originalPlugIn, originalPlugIn) &&
                _hasChanged != null &&
                _urlHasChanged != null)
            {
                urlHasChanged = _urlHasChanged.Value;
                return _hasChanged.Value;
            }

            if (PropertyInfo == null || HasIndexParameters)
            {
                return false;
            }

            var originalValue = PropertyInfo.GetValue(originalPlugIn, null);
            object newValue = ValueLoaded ? Value : PropertyInfo.GetValue(currentPlugIn, null);

            if (originalValue == null && newValue == null) // both null - nothing has changed
            {
                _hasChanged = false;
                _urlHasChanged = false;
            }
            else if ((originalValue == null && newValue != null) || (originalValue != null && newValue == null))
            {
                // if one is null and the other isn't something has changed
                _hasChanged = true;
                _urlHasChanged = true;
            }
            else
            {
                _hasChanged = !originalValue.Equals(newValue);
                var firstValue = originalValue.ToString();
                var secondValue = newValue.ToString();

                // change return back to false if the ignorecase compare does indeed return true
                if ((bool)_hasChanged && secondValue != null && (firstValue != null && secondValue.Equals(firstValue, StringComparison.OrdinalIgnoreCase)))
                {
                    _hasChanged = false;
                }

                // the url check is always case insensitive (except for the user info part of it)
                if ((bool)_hasChanged && IdentifyingUrl)
                {
                    Uri firstUri;
                    Uri secondUri;
                    if (!Uri.TryCreate(firstValue, UriKind.RelativeOrAbsolute, out firstUri) ||
                        !Uri.TryCreate(secondValue, UriKind.RelativeOrAbsolute, out secondUri))
                    {
                        _urlHasChanged = _hasChanged; // if Uri can't be built just do a single check
                    }
                    else
                    {
                        // only care about the host, path and query portions - subdomain is used for validation purposes
                        // only so need to exclude that from the comparison
                                _urlHasChanged = Uri.Compare(firstUri, secondUri,
                            UriComponents.Host | UriComponents.Path | UriComponents.Query,
                            UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) != 0;
                    }
                }
                else
                {
                    _urlHasChanged = false;
                }
            }

            _currentPlugIn = currentPlugIn;
            _originalPlugIn = originalPlugIn;

            urlHasChanged = _urlHasChanged.Value;
            return _hasChanged.Value;
        }
    }
}
