/*
 * Selects, by reflection, the public fields of a type that can be stored and changed. Fields that
 * are const, readonly or marked NonSerialized are dropped. Each remaining field is put into one of
 * three kinds, chosen by FieldFlags: a field named exactly "ID" is internal, a field whose type
 * derives from Atom is linkable, and any other field is editable. The overloads accept either a
 * Type or an Atom instance, with an optional list of names.
 */
namespace Quest.Atomic {
  #region Using Directives

  using System;
  using System.Collections;
  using System.Reflection;
  using System.Runtime.Remoting;
  using Quest;

  #endregion
  public class AtomInfo {

    #region Static Access Methods

    #region GetFields

    /// <summary>
    /// Bit flags that can be combined; All is the union of the three kinds.
    /// </summary>
    public enum FieldFlags {
      Internal  = 0x1,
      Editable  = 0x2,
      Linkable  = 0x4,
      All       = 0x7,
    }

    public static FieldInfo[] GetFields(Type factory, FieldFlags flags, string[] names) {
      
      FieldInfo[] all = factory.GetFields();
      ArrayList infos = new ArrayList();

      for (int i = 0; i < all.Length; i++) {

        FieldInfo info = all[i];

        if (info.IsPublic && !info.IsLiteral && !info.IsInitOnly && !info.IsNotSerialized) {
          
          // A null list means no name filter. An empty array matches nothing, so the result is
          // empty. Matching here ignores case, while the "ID" check below is case-sensitive.
          if (names != null) {
            
            bool found = false;
            foreach (string name in names)
              if (String.Compare(info.Name, name, true) == 0) {
                found = true;
                break;
              }

            if (!found)
              continue;
          }

          switch (info.Name) {
          case "ID":
            if ((flags & FieldFlags.Internal) == FieldFlags.Internal)
              infos.Add(info);
            break;

          default:
            // IsSubclassOf is false for Atom itself, so a field declared exactly as Atom falls to
            // the editable branch.
            if (info.FieldType.IsSubclassOf(typeof(Atom))) {
              if ((flags & FieldFlags.Linkable) == FieldFlags.Linkable)
                infos.Add(info);
            }
            else {
              if ((flags & FieldFlags.Editable) == FieldFlags.Editable)
                infos.Add(info);
            }
            break;
          }
        }
      }

      {
        FieldInfo[] result = new FieldInfo[infos.Count];
        for (int j=0; j<infos.Count; j++)
          result[j] = (FieldInfo)infos[j];
        return result;
      }
    }

    public static FieldInfo[] GetFields(Type factory, FieldFlags flags) {
      return GetFields(factory, flags, null);
    }

    public static FieldInfo[] GetFields(Atom atom, FieldFlags flags) {
      return GetFields(atom.GetType(), flags);
    }

    #endregion
    #endregion

  }
}
