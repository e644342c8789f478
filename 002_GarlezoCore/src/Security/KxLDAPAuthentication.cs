/*
 * Finds and authenticates directory users over LDAP and reads an id attribute from the matching
 * entry. Nearly every setting is reread from KxDbConfiguration on each property get. There are two
 * configured servers, and the second is tried only when the first gives no connection. Two
 * parallel paths exist: DirectoryEntry/DirectorySearcher (FindEntry, Authenticate,
 * GetStudentIdForUser) and LdapConnection in Extended Ldap. Each path first searches for the user
 * with the configured service account, then binds again with the user's own name and password to
 * prove the password. Diagnostics accumulate in Log, and the latest failure reason goes in
 * LastError.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.DirectoryServices;

namespace Garlezo.Core.Security {
  public class KxLDAPAuthentication {

    /// <summary>
    /// Key handed to KxWebSecurity to encrypt and decrypt the two stored server passwords. Changing
    /// it means passwords already stored no longer decrypt to their original text.
    /// </summary>
    private const string LDAP_PASSWORD = "<LDAP_ENCRYPTION_KEY>";
    
    #region Properties

    protected string server1 = "";
    /// <summary>
    /// Like most properties below, the getter rereads configuration on every call and overwrites
    /// the backing field. The setter writes straight back to configuration, so a value set here is
    /// what later reads return, in this and any instance using the same configuration.
    /// </summary>
    public string Server1 {
      get { server1 = Garlezo.Core.Configuration.KxDbConfiguration.GetConfiguration("LDAPServer1"); return server1; }
      set { server1 = value; Garlezo.Core.Configuration.KxDbConfiguration.SetConfiguration("LDAPServer1", server1); }
    }

    protected string server1UserName = "";
    public string Server1UserName {
      get { server1UserName = Garlezo.Core.Configuration.KxDbConfiguration.GetConfiguration("LDAPServer1UserName"); return server1UserName; }
      set { server1UserName = value; Garlezo.Core.Configuration.KxDbConfiguration.SetConfiguration("LDAPServer1UserName", server1UserName); }
    }

    protected string server1Password = "";
    public string Server1Password {
      // Stored encrypted with LDAP_PASSWORD. The getter decrypts on each read, and the setter
      // encrypts before saving.
      get { server1Password = KxWebSecurity.DecryptString(Garlezo.Core.Configuration.KxDbConfiguration.GetConfiguration("LDAPServer1Password"), LDAP_PASSWORD); return server1Password; }
      set { server1Password = value; Garlezo.Core.Configuration.KxDbConfiguration.SetConfiguration("LDAPServer1Password", KxWebSecurity.EncryptString(server1Password, LDAP_PASSWORD)); }
    }

    protected string server1AuthenticationMethod = "";
    public string Server1AuthenticationMethod {
      get { server1AuthenticationMethod = Garlezo.Core.Configuration.KxDbConfiguration.GetConfiguration("LDAPServer1AuthenticationMethod"); return server1AuthenticationMethod; }
      set { server1AuthenticationMethod = value; Garlezo.Core.Configuration.KxDbConfiguration.SetConfiguration("LDAPServer1AuthenticationMethod", server1AuthenticationMethod); }
    }

    protected int server1Port = 0;
    public int Server1Port {
      get { server1Port = Garlezo.Core.Configuration.KxDbConfiguration.GetConfigurationInt("LDAPServer1Port"); return server1Port; }
      set { server1Port = value; Garlezo.Core.Configuration.KxDbConfiguration.SetConfiguration("LDAPServer1Port", server1Port); }
    }

    protected string server2 = "";
    public string Server2 {
      get { server2 = Garlezo.Core.Configuration.KxDbConfiguration.GetConfiguration("LDAPServer2"); return server2; }
      set { server2 = value; Garlezo.Core.Configuration.KxDbConfiguration.SetConfiguration("LDAPServer2", server2); }
    }

    protected string server2UserName = "";
    public string Server2UserName {
      get { server2UserName = Garlezo.Core.Configuration.KxDbConfiguration.GetConfiguration("LDAPServer2UserName"); return server2UserName; }
      set { server2UserName = value; Garlezo.Core.Configuration.KxDbConfiguration.SetConfiguration("LDAPServer2UserName", server2UserName); }
    }

    protected string server2Password = "";
    public string Server2Password {
      get { server2Password = KxWebSecurity.DecryptString(Garlezo.Core.Configuration.KxDbConfiguration.GetConfiguration("LDAPServer2Password"), LDAP_PASSWORD); return server2Password; }
      set { server2Password = value; Garlezo.Core.Configuration.KxDbConfiguration.SetConfiguration("LDAPServer2Password", KxWebSecurity.EncryptString(server2Password, LDAP_PASSWORD)); }
    }

    protected string server2AuthenticationMethod = "";
    public string Server2AuthenticationMethod {
      get { server2AuthenticationMethod = Garlezo.Core.Configuration.KxDbConfiguration.GetConfiguration("LDAPServer2AuthenticationMethod", ""); return server2AuthenticationMethod; }
      set { server2AuthenticationMethod = value; Garlezo.Core.Configuration.KxDbConfiguration.SetConfiguration("LDAPServer2AuthenticationMethod", server2AuthenticationMethod); }
    }

    protected int server2Port = 0;
    public int Server2Port {
      get { server2Port = Garlezo.Core.Configuration.KxDbConfiguration.GetConfigurationInt("LDAPServer2Port"); return server2Port; }
      set { server2Port = value; Garlezo.Core.Configuration.KxDbConfiguration.SetConfiguration("LDAPServer2Port", server2Port); }
    }

    protected string userNameField = "";
    public string UserNameField {
      // Attribute matched against the login name in both search filters, and used as the leading
      // name part by ExtendUserName. Defaults to anr when not configured.
      get { userNameField = Garlezo.Core.Configuration.KxDbConfiguration.GetConfiguration("LDAPUserNameField", "anr"); return userNameField; }
      set { userNameField = value; Garlezo.Core.Configuration.KxDbConfiguration.SetConfiguration("LDAPUserNameField", userNameField); }
    }

    protected List<string> idPropertyName = new List<string>();
    public List<string> IdPropertyName {
      // Builds a new list from the comma-separated LDAPIdProperty setting on every read, so
      // editing the returned list changes nothing; assign a list to persist it. Split yields at
      // least one element, e.g. employeeID,studentNumber gives two names in that priority order.
      get { idPropertyName = new List<string>(); idPropertyName.AddRange(Garlezo.Core.Configuration.KxDbConfiguration.GetConfiguration("LDAPIdProperty").Split(',')); return idPropertyName; }
      set { idPropertyName = value; Garlezo.Core.Configuration.KxDbConfiguration.SetConfiguration("LDAPIdProperty", string.Join(",", idPropertyName.ToArray())); }
    }    

    protected string objectClass = "";
    public string ObjectClass {
      // Object class required by both search filters. Defaults to user.
      get { objectClass = Garlezo.Core.Configuration.KxDbConfiguration.GetConfiguration("LDAPObjectClass", "user"); return objectClass; }
      set { objectClass = value; Garlezo.Core.Configuration.KxDbConfiguration.SetConfiguration("LDAPObjectClass", objectClass); }
    }

    protected string serverDomain = "";
    public string ServerDomain {
      get { serverDomain = Garlezo.Core.Configuration.KxDbConfiguration.GetConfiguration("LDAPServerDomain"); return serverDomain; }
      set { serverDomain = value; Garlezo.Core.Configuration.KxDbConfiguration.SetConfiguration("LDAPServerDomain", serverDomain); }
    }

    protected string lastError = "";
    public string LastError {
      get { return lastError; }
      set { lastError = value; }
    }

    protected bool logActivity = false;
    public bool LogActivity {
      get { return logActivity; }
      set { logActivity = value; }
    }

    protected StringBuilder log = null;
    public StringBuilder Log {
      // Created on first use and only ever appended to by this class, so it grows across every
      // call on the same instance. Assign a new builder to start afresh.
      get { if (log == null){log = new StringBuilder();}return log; }
      set { log = value; }
    }

    protected string searchPath = "";
    public string SearchPath {
      // Reading this replaces any value FindEntry stored in the searchPath field with the
      // configured one, which changes what ExtendUserName later appends.
      get { searchPath = Garlezo.Core.Configuration.KxDbConfiguration.GetConfiguration("SearchPath"); return searchPath; }
      set { searchPath = value; Garlezo.Core.Configuration.KxDbConfiguration.SetConfiguration("SearchPath", searchPath); }
    }

    protected bool useSearchPath = false;
    public bool UseSearchPath {
      get { useSearchPath = Garlezo.Core.Configuration.KxDbConfiguration.GetConfigurationBool("UseSearchPath"); return useSearchPath; }
      // Persisted as the bool's text form, True or False.
      set { useSearchPath = value; Garlezo.Core.Configuration.KxDbConfiguration.SetConfiguration("UseSearchPath", useSearchPath.ToString()); }
    }

    #endregion

    public DirectoryEntry GetServerConnection(string server, string username, string password, string authentication, int serverport) {
      DirectoryEntry entry = null;
      try {
        string path = server;
        // A port of zero or less leaves the port out of the path.
        if (serverport > 0) {
          path += string.Format(":{0}", serverport);
        }
        
        // ServerDomain is read here first because its getter refreshes serverDomain, which the
        // next line uses.
        if (ServerDomain != string.Empty) {
          path += string.Format("/{0}", serverDomain);
        }
       
        if (username != ""){
          entry = new DirectoryEntry(string.Format("LDAP://{0}", path));
          entry.AuthenticationType = AuthenticationToType(authentication);
          entry.Username = username;
          entry.Password = password;
        } else {
          entry = new DirectoryEntry(string.Format("LDAP://{0}", path));
        }

        // Reading Name makes the entry bind, so an unreachable server or a rejected account throws
        // here and lands in the catch.
        if (entry.Name != null) {
          Log.AppendLine(string.Format("Connection succeeded to '{0}' found directory entry '{1}'", path, entry.Name));
        } else {
          Log.AppendLine(string.Format("Connection failed to '{0}'", path));
        }
       
      } catch (Exception ex) {
        Log.AppendLine(string.Format("Connection attempt failed for server '{0}', user '{1}': '{2}'", server, username, ex.Message));
        LastError = ex.Message;
        entry = null;
      }
      return entry;
    }

    /// <summary>
    /// Tries server 1, and tries server 2 only if server 1 gave null. The caller owns the returned
    /// entry and closes it.
    /// </summary>
    public DirectoryEntry GetDefaultServer() {
      DirectoryEntry retVal = null;
      retVal = GetServerConnection(Server1, Server1UserName, Server1Password, Server1AuthenticationMethod, Server1Port);
      if (retVal == null) {
        Log.AppendLine("Failed to get connection to server 1, trying server 2.");
        retVal = GetServerConnection(Server2, Server2UserName, Server2Password, Server2AuthenticationMethod, Server2Port);
        if (retVal == null) {
          Log.AppendLine("Failed to get connection to server 2.");
        }
      } else {
        // Runs only for server 1 and outside any catch, so a failure here reaches the caller
        // instead of falling back to server 2.
        retVal.RefreshCache();
        Log.AppendLine(string.Format("Using Connection to: {0}", retVal.Name));
      }
      return retVal;
    }

    /// <summary>
    /// Returns the first configured id attribute of the user whose login name matches. It returns
    /// an empty string when the server is unreachable, the user is missing, the password fails or
    /// no id attribute is present; LastError and Log say which. The connection opened here only
    /// gates the work, because FindEntry and Authenticate each open their own.
    /// </summary>
    public string GetStudentIdForUser(string username, string password) {
      string retVal = "";
      LastError = "";
      Log.AppendLine(string.Format("Getting Student Id for {0}", username));
      
      DirectoryEntry server = GetDefaultServer();
      if (server != null) {
        DirectoryEntry user = null;
        try {
          
          // FindEntry may set the searchPath field, which Authenticate's ExtendUserName then uses,
          // so the search must come before authentication.
          user = FindEntry(username);
          if (user == null) {
            LastError = "User Name not found";
          } else {
            
            bool authenticated = Authenticate(username, password);
            
            if (authenticated) {
              
              if (user.Properties != null) {
                Log.AppendLine(string.Format("User has {0} Properties", user.Properties.Count));
              } else {
                Log.AppendLine(string.Format("Properties{0}", username));
              }

              // Reloads the entry's attributes so the id lookup below sees what the server holds.
              user.RefreshCache();
              Log.AppendLine(string.Format("Schema Classname : \"{0}\"", user.SchemaClassName));
              // Get the name of the property that contains the id.
              string idPropName = GetUserPropertyMatchingIdPropertyName(user);              
              if (idPropName != null) {
                Log.AppendLine(string.Format("Found Id: {0}", IdPropertyName));
                // Only the first value of a multi-valued attribute is used. A value that is not a
                // string makes the cast throw into the catch below.
                retVal = (string)user.Properties[idPropName][0];
              } else {
                Log.AppendLine(string.Format("No property found for: \"{0}\"", IdPropertyName));
              }
            }
          }
        } catch (Exception ex) {
          Log.AppendLine(string.Format("Error Occurred: \"{0}\"", ex.Message));
          LastError = ex.Message;
        } finally {
          // Runs on every exit from the try, closing the gating connection and releasing the user
          // entry.
          server.Close();
          if (user != null) user.Dispose();
        }
      }
      return retVal;
    }


    /// <summary>
    /// Searches one level under the bound root first. The two-argument overload widens this to a
    /// subtree search when nothing is found.
    /// </summary>
    public DirectoryEntry FindEntry(string source) {
      Log.AppendLine(string.Format("Attempting Single Level Search for: {0}", source));
      return FindEntry(source, SearchScope.OneLevel);
    }

    /// <summary>
    /// Filters on objectclass and the configured name attribute, with the name escaped. Returns the
    /// entry or null. Null with LastError set to User not found #1: means the search threw, while
    /// null with an empty LastError means no match in either scope.
    /// </summary>
    public DirectoryEntry FindEntry(string source, SearchScope scope) {
      LastError = "";
      
      DirectoryEntry retVal = null;
      DirectoryEntry server = GetDefaultServer();
      
      if (server != null) {
        try {
        
          using (DirectorySearcher searcher = new DirectorySearcher()) {
            searcher.SearchRoot = server;
                       
            searcher.Filter = string.Format("(&(objectclass={0})({1}={2}))", ObjectClass, UserNameField, EscapeFilterValue(source));
            Log.AppendLine(string.Format("Filter: {0}", searcher.Filter));
            searcher.SearchScope = scope;
            searcher.CacheResults = true;
            searcher.ReferralChasing = ReferralChasingOption.None;
            // add each of the different propertyNames to the list. 
            int count = 0;
            SearchResult search = null;
            // Each pass adds one more id attribute to load and repeats the same search, stopping
            // at the first hit. E.g. with employeeID,studentNumber, the first FindOne loads only
            // employeeID; if nothing matched, the second loads both. The filter never changes
            // between passes.
            while (search == null && count < IdPropertyName.Count) {
              searcher.PropertiesToLoad.Add(IdPropertyName[count]);
              search = searcher.FindOne();
              count++;
            }
            
            if (search != null) {
              Log.AppendLine(string.Format("Entry Found: {0}", search.Path));
              // When enabled, the part of the found path from its first OU= onward is kept in the
              // searchPath field for ExtendUserName.
              if (UseSearchPath) {
                searchPath = GetExtension(search.Path);
              }
              retVal = search.GetDirectoryEntry();
            } else {
              // Only the one-level call recurses, so at most one subtree retry happens, and it
              // opens its own server connection.
              if (search == null && scope == SearchScope.OneLevel) {
                Log.AppendLine(string.Format("Attempting Subtree Search for: {0}", source));
                retVal = FindEntry(source, SearchScope.Subtree);
              }
            }
          }
        } catch (Exception ex) {
          Log.AppendLine(string.Format("Exception: {0}", ex.Message));
          LastError = "User not found #1:";
          retVal = null;
        } finally {
          // Closes only the search root. The returned entry is a separate object, which the caller
          // disposes.
          server.Close();
        }
      } else {
        LastError = "Unable to connect to specified server(s)";
      }

      return retVal;
    }

    /// <summary>
    /// Proves the password by binding a fresh entry, at the default server's path, as the user.
    /// Returns true only if that bind succeeds.
    /// </summary>
    public bool Authenticate(string userName, string password) {
      bool retVal = false;
      

      Log.AppendLine(string.Format("Authenticating: {0}", userName));
      // An empty password would make an unauthenticated bind, which many servers accept.
      if (string.IsNullOrEmpty(password)) {
        LastError = "Login failed: no password";
        return retVal;
      }
      
      DirectoryEntry server = GetDefaultServer();

      if (server != null) {
        DirectoryEntry check = null;
        try {

          check = new DirectoryEntry(server.Path);
          check.AuthenticationType = server.AuthenticationType;
          // Turns the login name into a full name when a search path or domain is known; see
          // ExtendUserName.
          check.Username = ExtendUserName(userName);
          check.Password = password;
          // perform some action to make the username and password validate.          
          object nativeObject = check.NativeObject;
          retVal = true;
          Log.AppendLine(string.Format("User Authenticated for {0}", userName));
        } catch (System.Runtime.InteropServices.COMException ex) {
          Log.AppendLine(string.Format("Authentication failed: {0} {1}", userName, ex.Message));
          LastError = string.Format("Login failed: {0}", ex.Message);
        } finally { 
          server.Close();
          if (check != null) check.Dispose();
        }
      }
      return retVal;
    }

    /// <summary>
    /// Picks the suffix in this order: the searchPath field, then ServerDomain, else the bare name.
    /// E.g. field cn, user jdoe and searchPath OU=Students,DC=ex,DC=org give
    /// cn=jdoe,OU=Students,DC=ex,DC=org.
    /// </summary>
    protected string ExtendUserName(string userName) {
      string retVal = userName;
      
      if (!string.IsNullOrEmpty(searchPath)) {
        retVal = string.Format("{0}={1},{2}", UserNameField, userName, searchPath);
        Log.AppendLine(string.Format("Extending Username : {0} to {1}", userName, retVal));
      } else if (ServerDomain != string.Empty) {
        retVal = string.Format("{0}={1},{2}", UserNameField, userName, ServerDomain);
        Log.AppendLine(string.Format("Extending Username : {0} to {1}", userName, retVal));
      }
      
      
      return retVal;
    }

    protected string GetExtension(string path) {
      string retVal = "";
      Log.AppendLine(string.Format("Original Path = {0}", path));
      int pos = path.ToUpper().IndexOf("OU=");
      if (pos > -1){
        retVal = path.Remove(0, pos);
      }
      Log.AppendLine(string.Format("Revised Path = {0}", retVal));
      return retVal;      
    }

    /// <summary>
    /// Maps the configured method name regardless of case. Any other name, including an empty one,
    /// gives None.
    /// </summary>
    protected AuthenticationTypes AuthenticationToType(string auth) {
      switch (auth.ToUpper()) {
        case "NONE" : return AuthenticationTypes.None;
        case "SECURE" : return AuthenticationTypes.Secure;
        case "SECURESOCKETSLAYER" : return AuthenticationTypes.Encryption;
      }
      return AuthenticationTypes.None;
    }

    /// <summary>
    /// Escapes the characters that carry meaning in an LDAP search filter as a backslash plus two
    /// hex digits, as in RFC 4515, so the login name is matched literally. E.g. a*b becomes a\2ab.
    /// Null or empty input is returned as is.
    /// </summary>
    private static string EscapeFilterValue(string value) {
      if (string.IsNullOrEmpty(value)) {
        return value;
      }
      StringBuilder escaped = new StringBuilder();
      foreach (char ch in value) {
        switch (ch) {
          case '\\': escaped.Append("\\5c"); break;
          case '*': escaped.Append("\\2a"); break;
          case '(': escaped.Append("\\28"); break;
          case ')': escaped.Append("\\29"); break;
          case '\0': escaped.Append("\\00"); break;
          default: escaped.Append(ch); break;
        }
      }
      return escaped.ToString();
    }

    #region Extended Ldap

    /// <summary>
    /// Covers the Protocols API's own names plus the three names AuthenticationToType accepts.
    /// NONE, SECURE and SECURESOCKETSLAYER map to Anonymous, Basic and Ntlm, and anything else maps
    /// to Anonymous.
    /// </summary>
    protected System.DirectoryServices.Protocols.AuthType AuthTypeToType(string auth) {
      switch (auth.ToUpper()) {
        case "BASIC": return System.DirectoryServices.Protocols.AuthType.Basic;
        case "DIGEST" : return System.DirectoryServices.Protocols.AuthType.Digest;
        case "DPA" : return System.DirectoryServices.Protocols.AuthType.Dpa;
        case "EXTERNAL" : return System.DirectoryServices.Protocols.AuthType.External;
        case "KERBEROS" : return System.DirectoryServices.Protocols.AuthType.Kerberos;
        case "MSN": return System.DirectoryServices.Protocols.AuthType.Msn;
        case "NEGOTIATE": return System.DirectoryServices.Protocols.AuthType.Negotiate;
        case "SICILY": return System.DirectoryServices.Protocols.AuthType.Sicily;
        case "ANONYMOUS": return System.DirectoryServices.Protocols.AuthType.Anonymous;
        case "NTLM": return System.DirectoryServices.Protocols.AuthType.Ntlm;

        case "NONE": return System.DirectoryServices.Protocols.AuthType.Anonymous;
        case "SECURE": return System.DirectoryServices.Protocols.AuthType.Basic;
        case "SECURESOCKETSLAYER": return System.DirectoryServices.Protocols.AuthType.Ntlm;
      }
      return System.DirectoryServices.Protocols.AuthType.Anonymous;
    }

    /// <summary>
    /// Opens an LdapConnection and binds it at once with the given credentials, so any connection
    /// returned has already been accepted. On failure the connection is disposed, LastError is set
    /// and null is returned. A port of 0 leaves the port to the library default.
    /// </summary>
    public System.DirectoryServices.Protocols.LdapConnection GetServerConnectionExtended(string server, string username, string password, string authentication, int serverport) {
      System.DirectoryServices.Protocols.LdapConnection conn = null;
      try {
        System.DirectoryServices.Protocols.LdapDirectoryIdentifier identifier = null;
        if (serverport != 0) {
          identifier = new System.DirectoryServices.Protocols.LdapDirectoryIdentifier(server, serverport);
        } else {
          identifier = new System.DirectoryServices.Protocols.LdapDirectoryIdentifier(server);
        }
        
        conn = new System.DirectoryServices.Protocols.LdapConnection(identifier);
        conn.AuthType = AuthTypeToType(authentication);
       
        System.Net.NetworkCredential nc = new System.Net.NetworkCredential(username, password);
       
        conn.Bind(nc);
      } catch (System.Exception ex) {
        LastError = ex.Message;
        if (conn != null) conn.Dispose();
        conn = null;
      }
      return conn;
    }

    /// <summary>
    /// Same fallback order as GetDefaultServer. Only success is logged, naming the server that
    /// answered.
    /// </summary>
    public System.DirectoryServices.Protocols.LdapConnection GetDefaultServerExtended() {
      System.DirectoryServices.Protocols.LdapConnection retVal = null;
      string serverDescription = "Server 1";// for log message.
      retVal = GetServerConnectionExtended(Server1, Server1UserName, Server1Password, Server1AuthenticationMethod, Server1Port);
      if (retVal == null) {
        retVal = GetServerConnectionExtended(Server2, Server2UserName, Server2Password, Server2AuthenticationMethod, Server2Port);
        serverDescription = "Server 2";
      }

      if (retVal != null) {
        Log.AppendLine(string.Format("Using Connection to: {0}", serverDescription));
      }

      return retVal;
    }

    /// <summary>
    /// Binds as the user with the user's own credentials, trying server 1 and then server 2. The
    /// lookup first supplies the entry's OU path for the bind name. A failed bind on server 1 for
    /// any reason, including a wrong password, still leads to a try on server 2.
    /// </summary>
    public bool AuthenticateExtended(string userName, string password) {
      bool retVal = true;
      // An empty password would make an unauthenticated bind, which many servers accept.
      if (string.IsNullOrEmpty(password)) {
        LastError = "Login failed: no password";
        return false;
      }
      
      
      
      System.DirectoryServices.Protocols.SearchResultEntry searchEntry = FindEntryExtended(userName);
      System.DirectoryServices.Protocols.LdapConnection server = GetServerConnectionExtended(Server1, ExtendUserName(searchEntry, userName), password, Server1AuthenticationMethod, Server1Port);
      if (server == null) {
        server = GetServerConnectionExtended(Server2, ExtendUserName(searchEntry, userName), password, Server2AuthenticationMethod, Server2Port);
      }

      if (server == null) {
        Log.AppendLine(string.Format("Authentication failed for User {0}", userName));
        retVal = false;
      } else {
        Log.AppendLine(string.Format("User {0} Authenticated", userName));
        // The successful bind is the proof, so the connection is released straight away.
        server.Dispose();
      }

      return retVal;
    }

    /// <summary>
    /// Searches the whole subtree under the configured SearchPath, bound with the service account
    /// from GetDefaultServerExtended, and returns the first entry or null. Errors are logged, but
    /// LastError is left as it was.
    /// </summary>
    public System.DirectoryServices.Protocols.SearchResultEntry FindEntryExtended(string source) {
      System.DirectoryServices.Protocols.SearchResultEntry retVal = null;
      System.DirectoryServices.Protocols.LdapConnection server = GetDefaultServerExtended();
      if (server != null) {
        try {

          System.DirectoryServices.Protocols.SearchRequest request = new System.DirectoryServices.Protocols.SearchRequest();
          Log.AppendLine(string.Format("Path to Search: {0}", SearchPath));
          request.DistinguishedName = SearchPath;
          request.Filter = string.Format("(&(objectclass={0})({1}={2}))", ObjectClass, UserNameField, EscapeFilterValue(source) );
          Log.AppendLine(string.Format("Filter Applied: {0}", request.Filter));
          request.Scope = System.DirectoryServices.Protocols.SearchScope.Subtree;
          System.DirectoryServices.Protocols.SearchResponse searchResponse = (System.DirectoryServices.Protocols.SearchResponse)server.SendRequest(request);
          try {
            // An empty result makes this index throw, and the inner catch turns that into null.
            retVal = searchResponse.Entries[0];
            Log.AppendLine(string.Format("Object Found: {0}", retVal.DistinguishedName));
          } catch {
            Log.AppendLine("No search result found");
            retVal = null;
          }          
                    

        } catch (Exception ex) {
          Log.AppendLine(string.Format("Error Occurred: \"{0}\"", ex.Message));
        } finally {
          if (server != null) server.Dispose();
        }
      }
      return retVal;
    }


    /// <summary>
    /// Protocols API counterpart of GetStudentIdForUser: find the user, check the password, then
    /// return the first configured id attribute as text, or an empty string. AuthenticateExtended
    /// looks the user up again by itself.
    /// </summary>
    public string GetStudentIdForUserExtended(string username, string password) {
      string retVal = "";
      LastError = "";
      Log.AppendLine(string.Format("Getting Student Id for {0}", username));

      System.DirectoryServices.Protocols.SearchResultEntry user = FindEntryExtended(username);

      if (user == null) {
        LastError = "User Name not found";
      } else {        
        bool authenticated = AuthenticateExtended(username, password);
        if (authenticated) {                        
          Log.AppendLine(string.Format("User Found and authenticated: {0}", user.DistinguishedName));
          // Get the name of the property that contains the id.
          string idPropName = GetUserAttributeMatchingIdPropertyName(user);
          if (idPropName != null) {
            retVal = user.Attributes[idPropName][0].ToString();              
            Log.AppendLine(string.Format("Id property found returning: {0}", retVal));
          } else {
            Log.AppendLine("Id property NOT found");
          }
        }
      }
      
      return retVal;
    }

    /// <summary>
    /// Prefers the OU part of the found entry's name, then the searchPath field, then ServerDomain;
    /// with no entry and neither set, the bare name is returned. E.g. cn, jdoe and
    /// CN=jdoe,OU=Staff,DC=ex give cn=jdoe,OU=Staff,DC=ex.
    /// </summary>
    protected string ExtendUserName(System.DirectoryServices.Protocols.SearchResultEntry search, string userName) {
      string retVal = userName;
      if (search != null) {
        retVal = string.Format("{0}={1},{2}", UserNameField, userName, GetExtension(search.DistinguishedName));
        Log.AppendLine(string.Format("Extending Username : {0} to {1}", userName, retVal));
      } else if (!string.IsNullOrEmpty(searchPath)) {
        retVal = string.Format("{0}={1},{2}", UserNameField, userName, searchPath);
        Log.AppendLine(string.Format("Extending Username : {0} to {1}", userName, retVal));
      } else if (ServerDomain != string.Empty) {
        retVal = string.Format("{0}={1},{2}", UserNameField, userName, ServerDomain);
        Log.AppendLine(string.Format("Extending Username : {0} to {1}", userName, retVal));
      }
      return retVal;
    }

    #endregion

    #region IdProperty Helpers

    /// <summary>
    /// Returns the first configured id attribute the entry has, so list order sets priority. With
    /// employeeID,studentNumber and both present, employeeID wins. Returns null if none match.
    /// </summary>
    private string GetUserPropertyMatchingIdPropertyName(DirectoryEntry user) {
      
      int i = 0;
      while (i < IdPropertyName.Count) {
        if (user.Properties.Contains(IdPropertyName[i])) {
          return IdPropertyName[i];
        }
        i++;
      }

      return null;
    }

    /// <summary>
    /// Same ordered search over the attributes of a Protocols search result.
    /// </summary>
    private string GetUserAttributeMatchingIdPropertyName(System.DirectoryServices.Protocols.SearchResultEntry user) {
      
      int i = 0;
      while (i < IdPropertyName.Count) {
        if (user.Attributes.Contains(IdPropertyName[i])) {
          return IdPropertyName[i];          
        }
        i++;
      }

      return null;
    }

    #endregion

    /// <summary>
    /// Returns true only when FindEntry returns an entry, which is disposed at once. Errors are
    /// logged and give false. The connection opened here only gates the search, which opens its
    /// own.
    /// </summary>
    public bool UserExists(string Username) {
      bool retVal = false;
      Log.AppendLine(string.Format("Checking username {0} exists on AD", Username));

      using (DirectoryEntry server = GetDefaultServer()) {
        if (server != null) {
          try {
            DirectoryEntry user = FindEntry(Username);
            retVal = (user != null);
            if (user != null) user.Dispose();
          } catch (Exception ex) {
            Log.AppendLine(string.Format("Error Occurred: \"{0}\"", ex.Message));
          } finally {
            server.Close();
          }
        }
      }

      return retVal;
    }
  }
}
