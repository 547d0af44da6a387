/*
 * Defines a ProtoBuf message with a required int as field 1, a repeated int list as field 2 and an
 * optional long as field 3 defaulting to zero. Api.GenerateId assigns its message id, 0x1002F000.
 */
using System;
using System.Collections.Generic;

namespace Message.Module.Synchronize
{
  [global::System.Serializable, global::ProtoBuf.ProtoContract(Name=@"SampleSyncMessage")]
  public class SampleSyncMessage : global::ProtoBuf.IExtensible
  {
    
    private int _Value1;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Value1", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int Value1
    {
      get { return _Value1; }
      set { _Value1 = value; }
    }
    /// <summary>
    /// Read-only reference: callers fill the list, which starts empty, rather than replacing it.
    /// </summary>
    private readonly global::System.Collections.Generic.List<int> _Values = new global::System.Collections.Generic.List<int>();
    [global::ProtoBuf.ProtoMember(2, Name=@"Values", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public global::System.Collections.Generic.List<int> Values
    {
      get { return _Values; }
    }
  
    private long _Value64 = default(long);
    /// <summary>
    /// Optional with a default of zero, so protobuf-net can leave a zero value out of the output.
    /// </summary>
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"Value64", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(long))]
    public long Value64
    {
      get { return _Value64; }
      set { _Value64 = value; }
    }
    /// <summary>
    /// Holds fields outside this contract, kept for protobuf-net through IExtensible.
    /// </summary>
    private global::ProtoBuf.IExtension extensionObject;

    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
    { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
  }
  

    [Engine.Foundation.Attributes.GenerateId]
    public class Api {
	

        public static void GenerateId() {
						// Its top 16 bits match Synchronize's id 0x10020000, so Notifier gives
						// this message that module id.
						Engine.Foundation.Id<SampleSyncMessage>.Value = 0x1002F000;
        }
    }
}
