/*
 * Protobuf messages for registry values saved per user. PrivacySetting holds a user name, subkey,
 * value name, numeric value kind and value data as text, and PrivacySettingList holds a repeated
 * list of them. Builders fill the private fields. WriteTo emits each field under its field number,
 * and MergeField reads a field back by its tag. A tag is the field number shifted left three bits,
 * OR'd with the wire type, and an unknown tag returns false.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.ProtocolBuffers;
using gp = global::Google.Protobuf;
using scg = global::System.Collections.Generic;

namespace PrivacySettingRegistryProtobuf {
  #region Messages
  public sealed partial class PrivacySetting : pb::GeneratedMessage {
    private string userName_ = "";
    public string UserName { get { return userName_; } }

    private string subKey_ = "";
    public string SubKey { get { return subKey_; } }

    private string valueName_ = "";
    public string ValueName { get { return valueName_; } }

    private int valueKind_;
    public int ValueKind { get { return valueKind_; } }

    private string valueData_ = "";
    public string ValueData { get { return valueData_; } }

    public static Builder CreateBuilder() { return new Builder(); }

    public override void WriteTo(gp::CodedOutputStream output) {
      WriteString(output, 1, UserName);
      WriteString(output, 2, SubKey);
      WriteString(output, 3, ValueName);
      // A ValueKind of 0 is the default and is not written; on reading, the missing field leaves
      // valueKind_ at 0, so the value survives the round trip.
      if (ValueKind != 0) {
        output.WriteTag(4, gp::WireFormat.WireType.Varint);
        output.WriteInt32(ValueKind);
      }
      WriteString(output, 5, ValueData);
    }

    public sealed partial class Builder : pb::GeneratedBuilder<PrivacySetting, Builder> {
      public Builder SetUserName(string value) { result.userName_ = value; return this; }
      public Builder SetSubKey(string value) { result.subKey_ = value; return this; }
      public Builder SetValueName(string value) { result.valueName_ = value; return this; }
      public Builder SetValueKind(int value) { result.valueKind_ = value; return this; }
      public Builder SetValueData(string value) { result.valueData_ = value; return this; }

      protected override bool MergeField(uint tag, gp::CodedInputStream input) {
        switch (tag) {
          // Field 1 is length-delimited (wire type 2), giving (1 << 3) | 2 = 10; likewise 18, 26
          // and 42 are fields 2, 3 and 5.
          case 10: result.userName_ = input.ReadString(); return true;
          case 18: result.subKey_ = input.ReadString(); return true;
          case 26: result.valueName_ = input.ReadString(); return true;
          // Field 4 is a varint (wire type 0), giving (4 << 3) | 0 = 32.
          case 32: result.valueKind_ = input.ReadInt32(); return true;
          case 42: result.valueData_ = input.ReadString(); return true;
          default: return false;
        }
      }
    }
  }

  public sealed partial class PrivacySettingList : pb::GeneratedMessage {
    private readonly scg::List<PrivacySetting> privacySettings_ = new scg::List<PrivacySetting>();
    /// <summary>
    /// The list is returned as a read-only view, so entries are added only through the builder.
    /// </summary>
    public scg::IList<PrivacySetting> PrivacySettingsList { get { return privacySettings_.AsReadOnly(); } }

    public static Builder CreateBuilder() { return new Builder(); }

    public override void WriteTo(gp::CodedOutputStream output) {
      foreach (PrivacySetting element in privacySettings_) {
        WriteMessage(output, 1, element);
      }
    }

    public sealed partial class Builder : pb::GeneratedBuilder<PrivacySettingList, Builder> {
      public Builder AddRangePrivacySettings(scg::IEnumerable<PrivacySetting> values) { result.privacySettings_.AddRange(values); return this; }

      protected override bool MergeField(uint tag, gp::CodedInputStream input) {
        switch (tag) {
          // Each tag-10 field holds one embedded PrivacySetting as bytes, parsed by a fresh
          // builder and appended, so repeated entries keep their wire order.
          case 10: result.privacySettings_.Add(PrivacySetting.CreateBuilder().MergeFrom(input.ReadBytes().ToByteArray()).Build()); return true;
          default: return false;
        }
      }
    }
  }

  #endregion

}

#endregion Designer generated code
