#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.ProtocolBuffers;
using pbc = global::Google.ProtocolBuffers.Collections;
using pbd = global::Google.ProtocolBuffers.Descriptors;
using scg = global::System.Collections.Generic;

namespace WifiSettingsProtobuf {
  #region Messages

  #region Enums
  public enum WifiSecurity {
    None = 1,
    WEP = 2,
    WPAPSK = 3,
    WPA2PSK = 4,
  }
  #endregion

  #endregion

}

#endregion Designer generated code
