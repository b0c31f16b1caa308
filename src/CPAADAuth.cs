/*
 * Looks up an account by sAMAccountName in a named Active Directory domain and reads one attribute
 * chosen by the caller, returning true when that attribute has a value. authenticate clears the
 * result state, resolves the domain, runs a single-result LDAP search bounded by the client
 * timeout, and then stores either the first attribute value in UserId or a status code in MsgId.
 * Callers read UserId and MsgId only after authenticate returns, and every return path sets MsgId
 * to one of the CPAMessages codes.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;

namespace DocopriAuthService {
    class CPAADAuth {
        private string m_sUserId;
        private uint m_MsgId;
        /// <summary>
        /// Bound on each LDAP search, built from whole seconds in the constructor: a value of 30
        /// gives a 30-second TimeSpan.
        /// </summary>
        private TimeSpan m_clientTimeOut;

        public CPAADAuth(int clientTimeOut) {
            m_clientTimeOut = new TimeSpan(0, 0, clientTimeOut);
            initializeUserIdAndMsgId();
        }

        public String UserId {
            get { return m_sUserId; }
        }

        public UInt32 MsgId {
            get { return m_MsgId; }
        }

        /// <summary>
        /// Runs from the constructor and again at the start of each authenticate, so a reused
        /// instance does not report the previous call's user id or code.
        /// </summary>
        private void initializeUserIdAndMsgId() {
            m_sUserId = "";
            m_MsgId = 0;
        }

        /// <summary>
        /// Each backslash, asterisk, parenthesis and NUL becomes a backslash plus two hex digits,
        /// so a name like a*b becomes a\2ab and matches literally rather than as a wildcard. Other
        /// characters pass through unchanged, and null is returned as null.
        /// </summary>
        private static string escapeLdapFilterValue(string value) {
            if (value == null) {
                return value;
            }
            StringBuilder sb = new StringBuilder();
            foreach (char c in value) {
                switch (c) {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        public Boolean authenticate(String domainName, String samAccountName, String adIdMapping) {

            initializeUserIdAndMsgId();

            // Both are declared outside the try so the outer finally can dispose whichever of them
            // were created.
            Domain adDomain = null;
            Domain currentDomain = null;
            try {

                adDomain = Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, domainName));
                currentDomain = Domain.GetCurrentDomain();
                // The current domain takes part only in this check and is then disposed in the
                // finally.
                if (currentDomain == null || adDomain == null) {
                    m_MsgId = CPAMessages.PA_AUTHERROR_INVALID_DOMAIN;
                    return false;
                }


                DirectorySearcher searcher = null;
                DirectoryEntry searchRoot = null;
                try {
                    searcher = new DirectorySearcher();
                    // The search root is an LDAP path built from the resolved domain object's
                    // string form, so the search runs against the requested domain.
                    searchRoot = new DirectoryEntry(String.Format("LDAP://{0}", adDomain));
                    searcher.SearchRoot = searchRoot;
                    searcher.ClientTimeout = m_clientTimeOut;
                    // A null account name passes through the escaper unchanged and yields the
                    // filter (sAMAccountName=).
                    searcher.Filter = String.Format("(sAMAccountName={0})", escapeLdapFilterValue(samAccountName));

                    // Only the attribute named by the caller is requested, so result.Properties
                    // holds at most that one attribute.
                    searcher.PropertiesToLoad.Add(adIdMapping);
                    SearchResult result = searcher.FindOne();
                    if (result == null) {
                        m_MsgId = CPAMessages.PA_AUTHERROR_AUTH_FAILED;
                        return false;
                    }

                    ResultPropertyValueCollection properties = result.Properties[adIdMapping];
                    // The account exists but the requested attribute has no value on it, for
                    // example when the attribute name is unknown or the attribute is unset for
                    // that account.
                    if (properties.Count == 0) {
                        m_MsgId = CPAMessages.PA_AUTHERROR_INVALID_ADIDMAPPING;
                        return false;
                    }

                    m_MsgId = CPAMessages.PA_SUCCESS;
                    // When the attribute holds several values, only the first is used.
                    m_sUserId = properties[0].ToString();

                    return true;
                }
                finally {
                    if (searcher != null) {
                        searcher.Dispose();
                    }
                    // the searcher does not dispose a search root that it was given
                    if (searchRoot != null) {
                        searchRoot.Dispose();
                    }
                }

            }
            catch (ActiveDirectoryObjectNotFoundException) {
                // A domain name that cannot be resolved lands here and is reported with the same
                // code as a null domain.
                m_MsgId = CPAMessages.PA_AUTHERROR_INVALID_DOMAIN;
                return false;
            }
            catch (ActiveDirectoryOperationException) {
                m_MsgId = CPAMessages.PA_AUTHERROR_CONNECTION_FAILED;
                return false;
            }
            catch (ActiveDirectoryServerDownException) {
                m_MsgId = CPAMessages.PA_AUTHERROR_CONNECTION_FAILED;
                return false;
            }
            catch (COMException) {  
                // ADSI errors raised by the DirectoryEntry or the search surface as COMException
                // and are reported as connection failures.
                m_MsgId = CPAMessages.PA_AUTHERROR_CONNECTION_FAILED;
                return false;
            }
            catch (Exception ex) {

                Debug.Print(ex.Message);

                // Any other exception is written only to the debug output and is reported with the
                // reboot code.
                m_MsgId = CPAMessages.PA_COMMONERROR_REBOOT;
                return false;
            }
            finally {
                if (currentDomain != null) {
                    currentDomain.Dispose();
                }
                if (adDomain != null) {
                    adDomain.Dispose();
                }
            }
        }


    }
}
