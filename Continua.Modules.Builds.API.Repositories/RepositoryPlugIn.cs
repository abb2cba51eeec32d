using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Linq;
using Continua.API.PlugIns;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors;
using Continua.Modules.Builds.API.Common;

namespace Continua.Modules.Builds.API.Repositories
{
    [Serializable]
    public abstract class RepositoryPlugIn : IPlugIn
    {
        protected const string ChangesetDetailsFileRequiredDescription = @"Tick to write changeset details to the file ""_CI_ChangesetDetails.xml"" after checking out each changeset.";
        protected const string ChangesetDetailsFileRequiredNote = @"Note that this happens on checkout - so the ""Checkout files to workspace"" option must be ticked before the changeset details file is generated.";

        #region abstract

        public abstract string GetDescription();
        public abstract string GetRepoTypeName();
        public abstract IEnumerable<IChangeset> GetNewChangesets(IRepositoryExecutionContext context, IRepositoryCache cache);
        public abstract bool InitialiseRepository(IRepositoryExecutionContext context, IRepositoryCache cache);
        public abstract bool UpdateToChangeset(IRepositoryExecutionContext context, IRepositoryCache cache, IChangeset changeset);
        public abstract string GetRepoUrl();

        #endregion

        /// <summary>
        /// Returns whether the working copy at the cache folder location matches the current plugin settings of this repository plugin.
        /// This is separate to Validate because the caller may need to go and connect to the repo in order to evaluate whether the working
        /// copy is valid
        /// </summary>
        /// <param name="cache"></param>
        /// <returns></returns>
        public virtual bool IsValidWorkingCopy(IRepositoryExecutionContext context,
            IRepositoryCache cache)
        {
            return true;
        }

        /// <summary>
        /// Override this and return false if you need to immediately cache the repository before updating to changeset, e.g. for SVN
        /// </summary>
        public virtual bool SupportsDelayedCacheCommit => true;

        /// <summary>
        /// Return false if the repository does not support listing all changeset file names and instead only shows changed file names via the GetChangesetDetails method
        /// </summary>
        public virtual bool SupportsListingAllChangesetFiles => true;

        /// <summary>
        /// Gets the patterns to ignore when caching
        /// </summary>
        /// <returns></returns>
        public virtual List<string> GetCacheIgnorePatterns()
        {
            return new List<string>();
        }

        public virtual bool UseBranch => false;

        /// <summary>
        /// Write changeset details to the file "_CI_ChangesetDetails.xml" after checking out each changeset. Defaults to false.
        /// </summary>
        public virtual bool ChangesetDetailsFileRequired
        {
            get { return false; }
            set
            {
                if (value)
                    throw new NotSupportedException("This repository does not support writing changeset details to a file");
            }
        }

        public virtual bool IncludeFileListInChangesetDetailsFile
        {
            get
            {
                return false;
            }
            set
            {
                if (value)
                    throw new NotSupportedException("This repository does not log files so setting this to true is not supported");
            }
        }
        /// <summary>
        /// Common rule that the file system intercepts relating to whether timestamps of modified files should be preserved (default is false) 
        /// </summary>
        public virtual bool PreserveFileTimestamps
        {
            get
            {
                return false;
            }
            set
            {
                if (value)
                    throw new NotSupportedException("This repository does not currently support preserving file timestamps");
            }
        }

        public virtual bool PartiallyInitialised(IRepositoryExecutionContext context)
        {
            return false;
        }

        public virtual bool Validate(IRepositoryExecutionContext context)
        {
            return true;
        }

        #region Default property support

        /// <summary>
        /// Gets the password from the plugin
        /// </summary>
        /// <returns></returns>
        public virtual string GetPassword()
        {
            return string.Empty;
        }

        /// <summary>
        /// Override the behavior when setting a protected property.  This can be used to encrypt plaintext passwords.
        /// Returns false if the repository did not implement handling of the given property name.
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="value"></param>
        public virtual bool SetProtectedPropertyValue(string propertyName, string value)
        {
            // default behavior, property not handled
            return false;
        }

        /// <summary>
        /// Method that provides the value for the "Anonymous" plugin property that is to be shown
        /// when the "protected" button for the property is clicked.  A masked value is returned when
        /// an encrypted value exists for the property.
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool GetProtectedPropertyValue(string propertyName, out string value)
        {
            string tempVal;

            if (GetEncryptedPropertyValue(propertyName, out tempVal))
            {
                value = String.IsNullOrEmpty(tempVal) ? string.Empty : "**********";
                return true;
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Override method that provides the encrypted value for the "Anonymous" plugin property.  This is needed
        /// to support the password field in the editor control, otherwise it will use plaintext values from the plugin.
        /// Returns false if the repository did not implement handling of the given property name.
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public virtual bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            value = null;
            return false;
        }

        /// <summary>
        /// Method that provides the value for the "Anonymous" plugin property.  This allows the encrypted value
        /// for the Anonymous field to be decrypted, allowing potential conversion or manipulation of the repository plugin's
        /// preference values.
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool GetDecryptedPropertyValue(string propertyName, out string value)
        {
            string encryptedVal;
            if (GetEncryptedPropertyValue(propertyName, out encryptedVal))
            {
                if (string.IsNullOrEmpty(encryptedVal))
                    value = encryptedVal;
                else
                {
                    string decryptedPass, failureReason;
                    if (encryptedVal.TryDecrypt(out decryptedPass, out failureReason))
                    {
                        value = decryptedPass;
                    }
                    else
                    {
                        value = encryptedVal;
                    }
                }

                return true;
            }

            value = null;
            return false;
        }

        /// <summary>
        /// loads the default collectors with the given repository plugin
        /// </summary>
        public virtual IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            return new PropertyCollectorDefinition[0];
        }

        /// <summary>
        /// Allows for the override of the EscapeExpressions flag in the collected repo properties event args
        /// </summary>
        public virtual bool EscapeExpressionsInCredentialsFields()
        {
            return false;
        }

        /// <summary>
        /// There are a lot of changes between Ixdarel 9.0 and 9.1 related to 'stuff' being already encrypted,
        /// double encrypted, decrypted etc.
        /// If this is set to true the core will all the properties related manipulation to the repository to try to fix any existing issues with the stored password
        /// </summary>
        /// <returns></returns>
        public virtual bool ReEncryptDecryptedRepositoryPasswordFields()
        {
            return false;
        }

        #endregion

        public IList<SpecialPlugInProperty> GetSpecialPluginProperties()
        {
            List<SpecialPlugInProperty> specialProperties = new List<SpecialPlugInProperty>();

            foreach (var pluginProperty in GetPlugInProperties())
            {
                foreach (var attribute in pluginProperty.GetCustomAttributes(true))
                {
                    var actualPlugInAttribute = attribute as PlugInPropertyAttribute;

                    // only interested in the PlugInPropertyAttribute
                    if (actualPlugInAttribute == null)
                    {
                        continue;
                    }

                    // if it is identifying, resetting is required or permissions are required, it is a special property
                    if (actualPlugInAttribute.IsIdentifying || actualPlugInAttribute.IsIdentifyingUrl || actualPlugInAttribute.RequiresReset || !string.IsNullOrWhiteSpace(actualPlugInAttribute.PermissionsRequired))
                    {
                        var srp = new SpecialPlugInProperty
                        {
                            PropertyInfo = pluginProperty,
                            Identifying = actualPlugInAttribute.IsIdentifying,
                            IdentifyingUrl = actualPlugInAttribute.IsIdentifyingUrl,
                            RequiresReset = actualPlugInAttribute.RequiresReset,
                            PermissionsRequired = actualPlugInAttribute.PermissionsRequired
                        };

                        specialProperties.Add(srp);
                    }
                }
            }
            return specialProperties;
        }

        protected PropertyInfo[] GetPlugInProperties()
        {
            return GetType().GetProperties();
        }

        public virtual void Loaded(bool deserialized)
        {
            return;
        }

        /// <summary>
        /// Returns the normalized or cleaned up version of the repository url.
        /// </summary>
        /// <returns></returns>
        public virtual string GetNormalisedRepoUrl()
        {
            return GetRepoUrl();
        }

        private string GetRepoHost()
        {
            var url = GetNormalisedRepoUrl();
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u))
                return url;

            return u.Host;
        }
        private string GetRepoSubDomain()
        {
            var url = GetNormalisedRepoUrl();
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u))
                return url;

            var host = u.Host;

            // Strip the sub domain from the host.
            // e.g. a host of the form "sub.domain.tld" -> "sub" sub domain
            var sub = host;
            if (host.Split('.').Length > 2)
            {
                var lastIndexOfDot = host.LastIndexOf(".");
                var secondToLastIndexOfDot = host.LastIndexOf(".", lastIndexOfDot - 1);
                sub = host.Substring(0, secondToLastIndexOfDot);
            }

            return sub;
        }
        private string GetRepoPathAndQuery()
        {
            var url = GetNormalisedRepoUrl();
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u))
                return url;

            return u.PathAndQuery;
        }

        public virtual void CleanScriptOutputs(IRepositoryExecutionContext context, string cacheFolder)
        {
            // nothing, derived classes are welcome to override this
        }

        /// <summary>
        /// Returns the xdocument containing details about the automatic changes the repository made to the source/destination when checking out the specified changeset.
        /// </summary>
        /// <param name="changeset"></param>
        /// <param name="cacheFolder">path to the cache folder of the repo</param>
        /// <returns></returns>
        public virtual XDocument GetSpecificChangesetDetails(IRepositoryExecutionContext context, IChangeset changeset, string cacheFolder)
        {
            return null;
        }

        /// <summary>
        /// return a dictionary of filenames -> last write times.  To be used when we track file timestamps.
        /// </summary>
        /// <param name="rootDirectory"></param>
        /// <returns></returns>
        public virtual Dictionary<string, DateTime> GetFileLastWriteTimeDictionary(IRepositoryExecutionContext context, string rootDirectory)
        {
            // default implementation is to return nothing to preserve the timestamps to the default, which is to not preserve them
            return null;
        }

        public Dictionary<string, string> GetPlaceholdersAndValues()
        {
            var ph = new Dictionary<string, string>
            {
                {"repo.url", GetNormalisedRepoUrl()},
                {"repo.host", GetRepoHost()},
                {"repo.subdomain", GetRepoSubDomain()},
                {"repo.path", GetRepoPathAndQuery()}
            };

            return ph;
        }
    }
}
