/*
 * Holds two shared lookup tables mapping names and aliases to indexes.
 */
using System.Collections.Generic;

class CodeTables {
  internal static Dictionary<string, int> IndexByName;
  internal static Dictionary<string, int> IndexByAlias;
}
