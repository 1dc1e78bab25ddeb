/*
 * Defines two protocol buffer message classes, ProcessDto and ActiveCapInfo, that Google.Protobuf
 * reads and writes in the proto3 binary format. ProcessDto holds four strings and three 64-bit
 * counters. ActiveCapInfo holds scalar fields plus three repeated lists: one of ints and two of
 * nested messages. In each class, WriteTo and MergeFrom(CodedInputStream) hand off to the library,
 * which calls back into InternalWriteTo and InternalMergeFrom. CalculateSize must predict exactly
 * the bytes InternalWriteTo produces. Fields holding their default value (empty string, zero or
 * false) are never written and never copied by MergeFrom(other), so a merge cannot reset a field
 * to its default.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Sentinel.Proto {
#region Messages
/// <summary>
/// Message with four string fields and three int64 counters. Every string setter rejects null, so
/// the strings start empty and stay non-null. A counter of 0 is treated the same as an absent one
/// on the wire, in hashing and in merges.
/// </summary>
[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
    public sealed class ProcessDto : pb::IMessage<ProcessDto>
        , pb::IBufferMessage
    {
        /// <summary>
        /// Holds fields read from input whose tags this class does not recognise. It stays null
        /// until the first such field arrives, which is why every use checks for null or passes it
        /// to UnknownFieldSet helpers that take null. Keeping these fields lets a parse-then-write
        /// round trip preserve fields this class does not define.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;
        
        /// <summary>Field number for the "cap_id" field.</summary>
        public const int CapIdFieldNumber = 1;
        /// <summary>
        /// Starts as empty rather than null, so the Length checks in hashing, sizing, writing and
        /// merging never need a null test.
        /// </summary>
        private string capId_ = "";
        /// <summary>Field number for the "vhd_file_name" field.</summary>
        public const int VhdFileNameFieldNumber = 2;
        private string vhdFileName_ = "";
        /// <summary>Field number for the "product_name" field.</summary>
        public const int ProductNameFieldNumber = 3;
        private string productName_ = "";
        /// <summary>Field number for the "product_version" field.</summary>
        public const int ProductVersionFieldNumber = 4;
        private string productVersion_ = "";
        /// <summary>Field number for the "successes" field.</summary>
        public const int SuccessesFieldNumber = 5;
        /// <summary>
        /// Encoded as a varint. Small positive counts take one or two bytes, but any negative value
        /// is sign-extended to ten bytes because int64 is not zigzag-encoded.
        /// </summary>
        private long successes_;
        /// <summary>Field number for the "failures" field.</summary>
        public const int FailuresFieldNumber = 6;
        private long failures_;
        /// <summary>Field number for the "unknown_exits" field.</summary>
        public const int UnknownExitsFieldNumber = 7;
        private long unknownExits_;

        /// <summary>
        /// Gets the CapId field
        /// </summary>
        public string CapId {
            get { return capId_; }
            set {
                // CheckNotNull throws ArgumentNullException on null, which keeps the string fields
                // non-null. To clear a field, assign an empty string; it is then left off the
                // wire.
                capId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>
        /// Gets the VhdFileName field
        /// </summary>
        public string VhdFileName {
            get { return vhdFileName_; }
            set {
                vhdFileName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>
        /// Gets the ProductName field
        /// </summary>
        public string ProductName {
            get { return productName_; }
            set {
                productName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>
        /// Gets the ProductVersion field
        /// </summary>
        public string ProductVersion {
            get { return productVersion_; }
            set {
                productVersion_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>
        /// Gets the Successes field
        /// </summary>
        public long Successes {
            get { return successes_; }
            set {
                successes_ = value;
            }
        }

        /// <summary>
        /// Gets the Failures field
        /// </summary>
        public long Failures {
            get { return failures_; }
            set {
                failures_ = value;
            }
        }

        /// <summary>
        /// Gets the UnknownExits field
        /// </summary>
        public long UnknownExits {
            get { return unknownExits_; }
            set {
                unknownExits_ = value;
            }
        }

        /// <summary>Compares this message with another object.</summary>
        public override bool Equals(object other) {
            return Equals(other as ProcessDto);
        }

        /// <summary>Compares this message field by field with another one.</summary>
        public bool Equals(ProcessDto other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            // Strings compare by value with the != operator, so two separately built instances
            // with the same text are equal.
            if (CapId != other.CapId) return false;
            if (VhdFileName != other.VhdFileName) return false;
            if (ProductName != other.ProductName) return false;
            if (ProductVersion != other.ProductVersion) return false;
            if (Successes != other.Successes) return false;
            if (Failures != other.Failures) return false;
            if (UnknownExits != other.UnknownExits) return false;
            // Unknown fields take part in equality: two messages with identical known fields still
            // differ if only one kept extra data from its input. The static Equals also treats two
            // null sets as equal.
            return Equals(_unknownFields, other._unknownFields);
        }

        /// <summary>Gets the hash code</summary>
        public override int GetHashCode() {
            // Starts at 1 and XORs in the hash of each non-default field. Defaults are skipped, so
            // a field set to its default hashes like an unset one, matching Equals, which sees
            // them as the same value.
            int hash = 1;
            if (CapId.Length != 0) hash ^= CapId.GetHashCode();
            if (VhdFileName.Length != 0) hash ^= VhdFileName.GetHashCode();
            if (ProductName.Length != 0) hash ^= ProductName.GetHashCode();
            if (ProductVersion.Length != 0) hash ^= ProductVersion.GetHashCode();
            if (Successes != 0L) hash ^= Successes.GetHashCode();
            if (Failures != 0L) hash ^= Failures.GetHashCode();
            if (UnknownExits != 0L) hash ^= UnknownExits.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        /// <summary>Returns a string representation of this object, for debugging.</summary>
        public override string ToString() {
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        /// <summary>Writes the data to the given coded output stream.</summary>
        public void WriteTo(pb::CodedOutputStream output) {
            // WriteRawMessage is the library entry point. It sets up a WriteContext and calls back
            // into InternalWriteTo below, so all per-field logic lives there.
            output.WriteRawMessage(this);
        }
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
            // Each tag is (field number << 3) | wire type. For CapId, field 1 with wire type 2
            // (length-delimited) gives 8 + 2 = 10. Fields are written in ascending field-number
            // order.
            if (CapId.Length != 0) {
                output.WriteRawTag(10);
                output.WriteString(CapId);
            }
            if (VhdFileName.Length != 0) {
                output.WriteRawTag(18);
                output.WriteString(VhdFileName);
            }
            if (ProductName.Length != 0) {
                output.WriteRawTag(26);
                output.WriteString(ProductName);
            }
            if (ProductVersion.Length != 0) {
                output.WriteRawTag(34);
                output.WriteString(ProductVersion);
            }
            // Counters use wire type 0 (varint). Successes is field 5, so its tag is 5 << 3 = 40;
            // Failures gives 48 and UnknownExits 56.
            if (Successes != 0L) {
                output.WriteRawTag(40);
                output.WriteInt64(Successes);
            }
            if (Failures != 0L) {
                output.WriteRawTag(48);
                output.WriteInt64(Failures);
            }
            if (UnknownExits != 0L) {
                output.WriteRawTag(56);
                output.WriteInt64(UnknownExits);
            }
            // Unknown fields go last, after all known fields, so re-serializing keeps data this
            // class could not interpret.
            if (_unknownFields != null) {
                _unknownFields.WriteTo(ref output);
            }
        }

        /// <summary>Calculates the size of this message for Protocol Buffers.</summary>
        public int CalculateSize() {
            // Must match InternalWriteTo field for field, because the library relies on this size
            // when producing output. Any field added to one method needs the same default check in
            // the other.
            int size = 0;
            if (CapId.Length != 0) {
                // The 1 is the single tag byte, which is enough because every field number here is
                // below 16. ComputeStringSize counts the length prefix plus the UTF-8 bytes, so
                // CapId "abc" gives 1 + (1 + 3) = 5 bytes.
                size += 1 + pb::CodedOutputStream.ComputeStringSize(CapId);
            }
            if (VhdFileName.Length != 0) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(VhdFileName);
            }
            if (ProductName.Length != 0) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(ProductName);
            }
            if (ProductVersion.Length != 0) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(ProductVersion);
            }
            if (Successes != 0L) {
                // Example: Successes = 300 needs a two-byte varint, so this adds 1 + 2 = 3.
                size += 1 + pb::CodedOutputStream.ComputeInt64Size(Successes);
            }
            if (Failures != 0L) {
                size += 1 + pb::CodedOutputStream.ComputeInt64Size(Failures);
            }
            if (UnknownExits != 0L) {
                size += 1 + pb::CodedOutputStream.ComputeInt64Size(UnknownExits);
            }
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        /// <summary>Merges the given message into this one.</summary>
        public void MergeFrom(ProcessDto other) {
            // A null source is ignored rather than rejected.
            if (other == null) {
                return;
            }
            // Only non-default values from other overwrite this message. An empty string or zero
            // in other leaves the current value in place.
            if (other.CapId.Length != 0) {
                CapId = other.CapId;
            }
            if (other.VhdFileName.Length != 0) {
                VhdFileName = other.VhdFileName;
            }
            if (other.ProductName.Length != 0) {
                ProductName = other.ProductName;
            }
            if (other.ProductVersion.Length != 0) {
                ProductVersion = other.ProductVersion;
            }
            if (other.Successes != 0L) {
                Successes = other.Successes;
            }
            if (other.Failures != 0L) {
                Failures = other.Failures;
            }
            if (other.UnknownExits != 0L) {
                UnknownExits = other.UnknownExits;
            }
            // Combines both unknown-field sets, creating one if this message had none.
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        /// <summary>Merges data from the given coded input stream.</summary>
        public void MergeFrom(pb::CodedInputStream input) {
            // ReadRawMessage sets up a ParseContext and calls InternalMergeFrom. Reading merges
            // into the existing values rather than clearing them first.
            input.ReadRawMessage(this);
        }
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
        uint tag;
        // ReadTag returns 0 at the end of the input, or at the end of the current length-limited
        // message, which ends the loop.
        while ((tag = input.ReadTag()) != 0) {
        // Wire type 4 marks the end of a group. Returning here hands control back to whatever
        // reads the enclosing group, instead of treating the tag as a field.
        if ((tag & 7) == 4) {
          // Abort on any end group tag.
          return;
        }
        switch(tag) {
            default:
              // Any tag not listed is kept as an unknown field instead of being dropped or raising
              // an error. This includes a known field number arriving with an unexpected wire
              // type.
              _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
              break;
            case 10: {
              // If a field appears more than once in the input, each read overwrites the previous
              // one, so the last occurrence wins.
              CapId = input.ReadString();
              break;
            }
            case 18: {
              VhdFileName = input.ReadString();
              break;
            }
            case 26: {
              ProductName = input.ReadString();
              break;
            }
            case 34: {
              ProductVersion = input.ReadString();
              break;
            }
            case 40: {
              Successes = input.ReadInt64();
              break;
            }
            case 48: {
              Failures = input.ReadInt64();
              break;
            }
            case 56: {
              UnknownExits = input.ReadInt64();
              break;
            }
        }
        }
        }

        /// <summary>Parser to be used for deserializing messages.</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<ProcessDto> Parser{ get { return _parser; } }
        /// <summary>
        /// A single shared parser. Its factory gives each parse a fresh ProcessDto to fill through
        /// MergeFrom.
        /// </summary>
        private static readonly pb::MessageParser<ProcessDto> _parser = new pb::MessageParser<ProcessDto>(() => new ProcessDto());

        /// <summary>Gets the descriptor for this message type.</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor {
          // Looks up this type's descriptor by its position in the SentinelReflection file
          // descriptor. ToString's JSON formatting depends on that descriptor, so the index has to
          // match this message's place in the list.
          get { return global::Sentinel.Proto.SentinelReflection.Descriptor.MessageTypes[16]; }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor {
          get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ProcessDto() {
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ProcessDto(ProcessDto other) : this() {
          // Strings are immutable, so sharing the references still yields an independent copy. The
          // unknown fields are cloned so later merges into either message leave the other
          // untouched.
          capId_ = other.capId_;
          vhdFileName_ = other.vhdFileName_;
          productName_ = other.productName_;
          productVersion_ = other.productVersion_;
          successes_ = other.successes_;
          failures_ = other.failures_;
          unknownExits_ = other.unknownExits_;
          _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ProcessDto Clone() {
            // Returns an independent copy built by the copy constructor.
            return new ProcessDto(this);
        }
        
  }

  /// <summary>
  /// Message mixing scalar fields (two strings, three bools) with three repeated fields: a list of
  /// int sessions and lists of nested Lnk and ProductRegistryInfo messages. Each list is created
  /// once per instance and exposed without a setter, so callers fill it in place.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
    public sealed class ActiveCapInfo : pb::IMessage<ActiveCapInfo>
        , pb::IBufferMessage
    {
        private pb::UnknownFieldSet _unknownFields;

        /// <summary>
        /// ForInt32(10) uses tag 10, which is field 1 with wire type 2, so the whole list is
        /// written packed: one tag, one length, then the varints. For sessions 1, 2 and 3 that is 1
        /// + 1 + 3 = 5 bytes.
        /// </summary>
        private static readonly pb::FieldCodec<int> _repeated_allowedSessions_codec
            = pb::FieldCodec.ForInt32(10);
        /// <summary>
        /// Readonly and never null. The copy constructor can still assign it because readonly
        /// fields may be set inside a constructor.
        /// </summary>
        private readonly pbc::RepeatedField<int> allowedSessions_ = new pbc::RepeatedField<int>();
        /// <summary>Field number for the "allowed_sessions" field.</summary>
        public const int AllowedSessionsFieldNumber = 1;

        /// <summary>Field number for the "links_skipped" field.</summary>
        public const int LinksSkippedFieldNumber = 2;
        private bool linksSkipped_;

        /// <summary>
        /// Tag 26 is field 3 with wire type 2. Each Lnk is written as its own tagged,
        /// length-prefixed entry and read back with Lnk.Parser.
        /// </summary>
        private static readonly pb::FieldCodec<global::Sentinel.Proto.Lnk> _repeated_lnkFiles_codec
            = pb::FieldCodec.ForMessage(26, global::Sentinel.Proto.Lnk.Parser);
        private readonly pbc::RepeatedField<global::Sentinel.Proto.Lnk> lnkFiles_ = new pbc::RepeatedField<global::Sentinel.Proto.Lnk>();
        /// <summary>Field number for the "lnk_files" field.</summary>
        public const int LnkFilesFieldNumber = 3;

        /// <summary>Field number for the "cap_file_path" field.</summary>
        public const int CapFilePathFieldNumber = 4;
        private string capFilePath_ = "";

        /// <summary>Field number for the "state" field.</summary>
        public const int StateFieldNumber = 5;
        private string state_ = "";

        /// <summary>
        /// Tag 50 is field 6 with wire type 2: 6 &lt;&lt; 3 = 48, plus 2.
        /// </summary>
        private static readonly pb::FieldCodec<global::Sentinel.Proto.ProductRegistryInfo> _repeated_productRegEntries_codec
            = pb::FieldCodec.ForMessage(50, global::Sentinel.Proto.ProductRegistryInfo.Parser);
        private readonly pbc::RepeatedField<global::Sentinel.Proto.ProductRegistryInfo> productRegEntries_ = new pbc::RepeatedField<global::Sentinel.Proto.ProductRegistryInfo>();
        /// <summary>Field number for the "product_reg_entries" field.</summary>
        public const int ProductRegEntriesFieldNumber = 6;

        /// <summary>Field number for the "is_faone" field.</summary>
        public const int IsFaoneFieldNumber = 7;
        private bool isFaone_;

        /// <summary>Field number for the "dynamic_priority_mgmt_enabled" field.</summary>
        public const int DynamicPriorityMgmtEnabledFieldNumber = 8;
        private bool dynamicPriorityMgmtEnabled_;

        /// <summary>Gets the AllowedSessions field</summary>
        public pbc::RepeatedField<int> AllowedSessions {
            // No setter. To replace the contents, use Clear and Add on the returned list.
            get { return allowedSessions_; }
        }

        /// <summary>
        /// Gets the LinksSkipped field
        /// </summary>
        public bool LinksSkipped {
            get { return linksSkipped_; }
            set {
                linksSkipped_ = value;
            }
        }

        /// <summary>Gets the LnkFiles field</summary>
        public pbc::RepeatedField<global::Sentinel.Proto.Lnk> LnkFiles {
            get { return lnkFiles_; }
        }

        /// <summary>
        /// Gets the CapFilePath field
        /// </summary>
        public string CapFilePath {
            get { return capFilePath_; }
            set {
                capFilePath_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>
        /// Gets the State field
        /// </summary>
        public string State {
            get { return state_; }
            set {
                state_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>Gets the ProductRegEntries field</summary>
        public pbc::RepeatedField<global::Sentinel.Proto.ProductRegistryInfo> ProductRegEntries {
            get { return productRegEntries_; }
        }

        /// <summary>
        /// Gets the IsFaone field
        /// </summary>
        public bool IsFaone {
            get { return isFaone_; }
            set {
                isFaone_ = value;
            }
        }

        /// <summary>
        /// Gets the DynamicPriorityMgmtEnabled field
        /// </summary>
        public bool DynamicPriorityMgmtEnabled {
            get { return dynamicPriorityMgmtEnabled_; }
            set {
                dynamicPriorityMgmtEnabled_ = value;
            }
        }

        /// <summary>Compares this message with another object.</summary>
        public override bool Equals(object other) {
            return Equals(other as ActiveCapInfo);
        }

        /// <summary>Compares this message field by field with another one.</summary>
        public bool Equals(ActiveCapInfo other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            // RepeatedField equality compares counts and elements in order, so the same values in
            // a different order make the messages unequal.
            if(!allowedSessions_.Equals(other.allowedSessions_)) return false;
            if (LinksSkipped != other.LinksSkipped) return false;
            if(!lnkFiles_.Equals(other.lnkFiles_)) return false;
            if (CapFilePath != other.CapFilePath) return false;
            if (State != other.State) return false;
            if(!productRegEntries_.Equals(other.productRegEntries_)) return false;
            if (IsFaone != other.IsFaone) return false;
            if (DynamicPriorityMgmtEnabled != other.DynamicPriorityMgmtEnabled) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        /// <summary>Gets the hash code</summary>
        public override int GetHashCode() {
            int hash = 1;
            // Lists are hashed unconditionally rather than behind a default check. Their hash
            // depends on their elements, so equal lists contribute the same value.
            hash ^= allowedSessions_.GetHashCode();
            if (LinksSkipped != false) hash ^= LinksSkipped.GetHashCode();
            hash ^= lnkFiles_.GetHashCode();
            if (CapFilePath.Length != 0) hash ^= CapFilePath.GetHashCode();
            if (State.Length != 0) hash ^= State.GetHashCode();
            hash ^= productRegEntries_.GetHashCode();
            if (IsFaone != false) hash ^= IsFaone.GetHashCode();
            if (DynamicPriorityMgmtEnabled != false) hash ^= DynamicPriorityMgmtEnabled.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        /// <summary>Returns a string representation of this object, for debugging.</summary>
        public override string ToString() {
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        /// <summary>Writes the data to the given coded output stream.</summary>
        public void WriteTo(pb::CodedOutputStream output) {
            output.WriteRawMessage(this);
        }
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
            // The codec writes nothing for an empty list, so the repeated fields need no default
            // check before writing.
            allowedSessions_.WriteTo(ref output, _repeated_allowedSessions_codec);
            if (LinksSkipped != false) {
                // Tag 16 is field 2 as a varint (2 << 3 = 16). Only true is ever emitted, since
                // false is the default.
                output.WriteRawTag(16);
                output.WriteBool(LinksSkipped);
            }
            lnkFiles_.WriteTo(ref output, _repeated_lnkFiles_codec);
            if (CapFilePath.Length != 0) {
                output.WriteRawTag(34);
                output.WriteString(CapFilePath);
            }
            if (State.Length != 0) {
                output.WriteRawTag(42);
                output.WriteString(State);
            }
            productRegEntries_.WriteTo(ref output, _repeated_productRegEntries_codec);
            if (IsFaone != false) {
                output.WriteRawTag(56);
                output.WriteBool(IsFaone);
            }
            if (DynamicPriorityMgmtEnabled != false) {
                output.WriteRawTag(64);
                output.WriteBool(DynamicPriorityMgmtEnabled);
            }
            if (_unknownFields != null) {
                _unknownFields.WriteTo(ref output);
            }
        }

        /// <summary>Calculates the size of this message for Protocol Buffers.</summary>
        public int CalculateSize() {
            int size = 0;
            // The codec's size covers the packed block's tag and length prefix, or is nothing when
            // the list is empty.
            size += allowedSessions_.CalculateSize(_repeated_allowedSessions_codec);
            if (LinksSkipped != false) {
                // One tag byte plus one byte for the value true.
                size += 1 + 1;
            }
            size += lnkFiles_.CalculateSize(_repeated_lnkFiles_codec);
            if (CapFilePath.Length != 0) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(CapFilePath);
            }
            if (State.Length != 0) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(State);
            }
            size += productRegEntries_.CalculateSize(_repeated_productRegEntries_codec);
            if (IsFaone != false) {
                size += 1 + 1;
            }
            if (DynamicPriorityMgmtEnabled != false) {
                size += 1 + 1;
            }
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        /// <summary>Merges the given message into this one.</summary>
        public void MergeFrom(ActiveCapInfo other) {
            if (other == null) {
                return;
            }
            // Lists are appended to, not replaced, so merging the same source twice repeats its
            // entries.
            allowedSessions_.Add(other.allowedSessions_);
            // A false value in other never clears a true value here, for the same default-skipping
            // reason as the strings.
            if (other.LinksSkipped != false) {
                LinksSkipped = other.LinksSkipped;
            }
            lnkFiles_.Add(other.lnkFiles_);
            if (other.CapFilePath.Length != 0) {
                CapFilePath = other.CapFilePath;
            }
            if (other.State.Length != 0) {
                State = other.State;
            }
            productRegEntries_.Add(other.productRegEntries_);
            if (other.IsFaone != false) {
                IsFaone = other.IsFaone;
            }
            if (other.DynamicPriorityMgmtEnabled != false) {
                DynamicPriorityMgmtEnabled = other.DynamicPriorityMgmtEnabled;
            }
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        /// <summary>Merges data from the given coded input stream.</summary>
        public void MergeFrom(pb::CodedInputStream input) {
            input.ReadRawMessage(this);
        }
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
        uint tag;
        while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) {
          // Abort on any end group tag.
          return;
        }
        switch(tag) {
            default:
              _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
              break;
            // Tag 8 (field 1 as separate varints) and tag 10 (field 1 packed) are both accepted.
            // Lists written in either layout therefore parse into the same values, and
            // AddEntriesFrom reads one element or the whole packed block depending on the tag.
            case 8:
            case 10:
              allowedSessions_.AddEntriesFrom(ref input, _repeated_allowedSessions_codec);
              break;
            case 16: {
              LinksSkipped = input.ReadBool();
              break;
            }
            case 26: {
              // Each occurrence of tag 26 adds one parsed Lnk, so entries accumulate in input
              // order.
              lnkFiles_.AddEntriesFrom(ref input, _repeated_lnkFiles_codec);
              break;
            }
            case 34: {
              CapFilePath = input.ReadString();
              break;
            }
            case 42: {
              State = input.ReadString();
              break;
            }
            case 50: {
              productRegEntries_.AddEntriesFrom(ref input, _repeated_productRegEntries_codec);
              break;
            }
            case 56: {
              IsFaone = input.ReadBool();
              break;
            }
            case 64: {
              DynamicPriorityMgmtEnabled = input.ReadBool();
              break;
            }
        }
        }
        }

        /// <summary>Parser to be used for deserializing messages.</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<ActiveCapInfo> Parser{ get { return _parser; } }
        /// <summary>
        /// A single shared parser. Its factory gives each parse a fresh ActiveCapInfo to fill.
        /// </summary>
        private static readonly pb::MessageParser<ActiveCapInfo> _parser = new pb::MessageParser<ActiveCapInfo>(() => new ActiveCapInfo());

        /// <summary>Gets the descriptor for this message type.</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor {
          // Looks up this type's descriptor by its position in the SentinelReflection file
          // descriptor. The index must match this message's place in that list for ToString and
          // other descriptor-based features to work.
          get { return global::Sentinel.Proto.SentinelReflection.Descriptor.MessageTypes[17]; }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor {
          get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ActiveCapInfo() {
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ActiveCapInfo(ActiveCapInfo other) : this() {
          // Lists are cloned rather than shared, so adding to or removing from either message's
          // lists does not show up in the other.
          allowedSessions_ = other.allowedSessions_.Clone();
          linksSkipped_ = other.linksSkipped_;
          lnkFiles_ = other.lnkFiles_.Clone();
          capFilePath_ = other.capFilePath_;
          state_ = other.state_;
          productRegEntries_ = other.productRegEntries_.Clone();
          isFaone_ = other.isFaone_;
          dynamicPriorityMgmtEnabled_ = other.dynamicPriorityMgmtEnabled_;
          _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ActiveCapInfo Clone() {
            // Returns an independent copy built by the copy constructor, with its own lists.
            return new ActiveCapInfo(this);
        }
        
  }
#endregion
}

#endregion Designer generated code
