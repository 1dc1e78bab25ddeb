using FileCacheEx.Protos;
using Google.Protobuf;
using System;
using System.Runtime.Caching;

namespace FileCacheEx.Protos.Adapter
{
   /// <summary>
   /// Adapter to convert between FileCachePayload and FileCachePayloadProto.
   /// </summary>
   public class FileCachePayloadAdapter
   {
      /// <summary>
      /// Gets or sets the original FileCachePayload instance.
      /// </summary>
      public FileCachePayload Original { get; set; }

      /// <summary>
      /// Initializes a new instance of the <see cref="FileCachePayloadAdapter"/> class with the specified FileCachePayload.
      /// </summary>
      public FileCachePayloadAdapter(FileCachePayload original)
      {
         Original = original;
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="FileCachePayloadAdapter"/> class with the specified FileCachePayloadProto.
      /// </summary>
      public FileCachePayloadAdapter(FileCachePayloadProto proto)
      {
         // The policy is rebuilt before the payload so both go into the new FileCachePayload
         // together.
         var policyAdapter = new SerializableCacheItemPolicyAdapter(proto.Policy);
         var policy = policyAdapter.Original;
         object payload = null!;
         // The message is a oneof, so exactly one payload case is set; an unset payload (None)
         // falls to the default branch and throws.
         switch (proto.PayloadCase)
         {
            case FileCachePayloadProto.PayloadOneofCase.ByteArray:
               // ToByteArray returns a fresh array, so the cached entry does not share memory with
               // the message.
               payload = proto.ByteArray.ToByteArray();
               break;
            case FileCachePayloadProto.PayloadOneofCase.StringValue:
               payload = proto.StringValue;
               break;
            case FileCachePayloadProto.PayloadOneofCase.LongValue:
               payload = proto.LongValue;
               break;
            default:
               throw new InvalidOperationException("Unsupported payload type.");
         }
         Original = new FileCachePayload(payload, policy);
      }

      /// <summary>
      /// Converts the current instance to a FileCachePayloadProto.
      /// </summary>
      public FileCachePayloadProto ToProto()
      {
         var proto = new FileCachePayloadProto
         {
            Policy = new SerializableCacheItemPolicyAdapter(Original.Policy).ToProto()
         };
         // Only byte arrays, strings and longs can be stored; any other payload type, including an
         // int or a null, throws here rather than writing a message with no payload.
         switch (Original.Payload)
         {
            case byte[] bytes:
               // CopyFrom copies the bytes, so later changes to the cached array do not alter the
               // message.
               proto.ByteArray = ByteString.CopyFrom(bytes);
               break;
            case string str:
               proto.StringValue = str;
               break;
            case long l:
               proto.LongValue = l;
               break;
            default:
               throw new InvalidOperationException("Unsupported payload type.");
         }
         return proto;
      }
   }
}
