/*
 * Protocol buffer messages for saved wireless networks: WifiSetting holds one network and
 * WifiSettingList holds a repeated field of them. Each message is filled through its nested
 * Builder, whose setters write straight into the instance being built and whose MergeField maps
 * incoming wire tags to fields. WriteTo emits fields in field-number order and skips values equal
 * to their defaults. The list writes each entry as a nested length-delimited message under field
 * 1.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.ProtocolBuffers;
using gp = global::Google.Protobuf;
using scg = global::System.Collections.Generic;

namespace WifiSettingsProtobuf {
  #region Messages
  public sealed partial class WifiSetting : pb::GeneratedMessage {
    private string sSID_ = "";
    public string SSID { get { return sSID_; } }

    private pb::ByteString password_ = pb::ByteString.Empty;
    public pb::ByteString Password { get { return password_; } }

    private bool autoConnect_;
    public bool AutoConnect { get { return autoConnect_; } }

    private WifiSecurity security_ = WifiSecurity.None;
    public WifiSecurity Security { get { return security_; } }

    private bool isHidden_;
    public bool IsHidden { get { return isHidden_; } }

    public static Builder CreateBuilder() { return new Builder(); }

    public override void WriteTo(gp::CodedOutputStream output) {
      WriteString(output, 1, SSID);
      // SSID is always written, but fields 2 to 5 are written only when they differ from their
      // defaults (empty bytes, false, None), so a reader that sees no tag keeps the default.
      if (Password.Length > 0) {
        output.WriteTag(2, gp::WireFormat.WireType.LengthDelimited);
        output.WriteBytes(gp::ByteString.CopyFrom(Password.ToByteArray()));
      }
      if (AutoConnect) {
        output.WriteTag(3, gp::WireFormat.WireType.Varint);
        output.WriteBool(AutoConnect);
      }
      if (Security != WifiSecurity.None) {
        output.WriteTag(4, gp::WireFormat.WireType.Varint);
        output.WriteEnum((int) Security);
      }
      if (IsHidden) {
        output.WriteTag(5, gp::WireFormat.WireType.Varint);
        output.WriteBool(IsHidden);
      }
    }

    public sealed partial class Builder : pb::GeneratedBuilder<WifiSetting, Builder> {
      public Builder SetSSID(string value) { result.sSID_ = value; return this; }
      public Builder SetPassword(pb::ByteString value) { result.password_ = value; return this; }
      public Builder SetAutoConnect(bool value) { result.autoConnect_ = value; return this; }
      public Builder SetSecurity(WifiSecurity value) { result.security_ = value; return this; }
      public Builder SetIsHidden(bool value) { result.isHidden_ = value; return this; }

      protected override bool MergeField(uint tag, gp::CodedInputStream input) {
        switch (tag) {
          // Each tag is (field << 3) | wire type: 10 is field 1 length-delimited (1<<3 | 2), 18 is
          // field 2 length-delimited, and 24, 32 and 40 are fields 3 to 5 as varints (3<<3 | 0 =
          // 24); false means this method did not handle the tag.
          case 10: result.sSID_ = input.ReadString(); return true;
          case 18: result.password_ = pb::ByteString.CopyFrom(input.ReadBytes().ToByteArray()); return true;
          case 24: result.autoConnect_ = input.ReadBool(); return true;
          case 32: result.security_ = (WifiSecurity) input.ReadEnum(); return true;
          case 40: result.isHidden_ = input.ReadBool(); return true;
          default: return false;
        }
      }
    }
  }

  public sealed partial class WifiSettingList : pb::GeneratedMessage {
    private readonly scg::List<WifiSetting> wifiSettings_ = new scg::List<WifiSetting>();
    public scg::IList<WifiSetting> WifiSettingsList { get { return wifiSettings_.AsReadOnly(); } }

    public static Builder CreateBuilder() { return new Builder(); }

    public override void WriteTo(gp::CodedOutputStream output) {
      foreach (WifiSetting element in wifiSettings_) {
        WriteMessage(output, 1, element);
      }
    }

    public sealed partial class Builder : pb::GeneratedBuilder<WifiSettingList, Builder> {
      public Builder AddRangeWifiSettings(scg::IEnumerable<WifiSetting> values) { result.wifiSettings_.AddRange(values); return this; }

      protected override bool MergeField(uint tag, gp::CodedInputStream input) {
        switch (tag) {
          // Each occurrence of tag 10 is one nested WifiSetting, parsed by a fresh builder and
          // appended, so entries accumulate in wire order.
          case 10: result.wifiSettings_.Add(WifiSetting.CreateBuilder().MergeFrom(input.ReadBytes().ToByteArray()).Build()); return true;
          default: return false;
        }
      }
    }
  }

  #region Enums
  /// <summary>
  /// Values start at 1 and None is the default that WriteTo omits; WriteEnum writes the number,
  /// e.g. WPA2PSK as 4.
  /// </summary>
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
