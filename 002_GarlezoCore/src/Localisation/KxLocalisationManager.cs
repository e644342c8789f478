/*
 * Caches one KxLocalisation per source text for the life of the process, so the table is read once
 * per text and later requests reuse the loaded translations. Both switches are read from
 * configuration once, on first use, and count as false when reading fails. With UseSubstitutions
 * off, the source text comes back unchanged.
 */
using System.Collections.Generic;
using Garlezo.Core.Configuration;
using Garlezo.Core.Utility;

namespace Garlezo.Core.Localisation {
  public class KxLocalisationManager {
    
    #region Properties

    private static SortedDictionary<string, KxLocalisation> substitutions = null;
    private static readonly object substitutionsLock = new object();
    public static SortedDictionary<string, KxLocalisation> Substitutions {
      get { if (substitutions == null) { substitutions = new SortedDictionary<string, KxLocalisation>(); } return substitutions; }
    }

    private static object useSubstitutions = null;
    public static bool UseSubstitutions {
      // The object field stays null until first read, which tells apart a value not read yet from
      // false.
      get { if (useSubstitutions == null) { try { useSubstitutions = KxDbConfiguration.GetConfigurationBool("UseSubstitutions"); } catch { useSubstitutions = false; } } return KxUtilities.ToBoolean(useSubstitutions); }
    }

    private static object createSubstitutions = null;
    public static bool CreateSubstitutions {
      get { if (createSubstitutions == null) { try { createSubstitutions = KxDbConfiguration.GetConfigurationBool("CreateSubstitutions"); } catch { createSubstitutions = false; } } return KxUtilities.ToBoolean(createSubstitutions); }
    }

    #endregion

    public static string GetSubstitution(string Source) {
      string retVal = Source;
      if (UseSubstitutions){
        // One request at a time, so two requests for the same new text don't both add it.
        lock (substitutionsLock) {
          if (Substitutions.ContainsKey(Source)) {
          
            if (Substitutions[Source] != null) {
              retVal = Substitutions[Source].GetSubstitution();
            }
          
          } else {
            // The constructor runs Load, so the first request for a text queries, and may insert
            // into, the database while holding the lock.
            KxLocalisation substitution = new KxLocalisation(Source);
            Substitutions.Add(Source, substitution);
            retVal = Substitutions[Source].GetSubstitution();
          }
        }
      }
      return retVal;
    }


  }
}
