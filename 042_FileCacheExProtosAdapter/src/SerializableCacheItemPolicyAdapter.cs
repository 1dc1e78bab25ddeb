using System.Runtime.Caching;
using FileCacheEx.Protos;
using Google.Protobuf.WellKnownTypes;

namespace FileCacheEx.Protos.Adapter
{
   /// <summary>
   /// Adapter to convert between SerializableCacheItemPolicy and SerializableCacheItemPolicyProto.
   /// </summary>
   public class SerializableCacheItemPolicyAdapter
   {
      /// <summary>
      /// Gets or sets the original SerializableCacheItemPolicy instance.
      /// </summary>
      public SerializableCacheItemPolicy Original { get; set; }

      /// <summary>
      /// Initializes a new instance of the <see cref="SerializableCacheItemPolicyAdapter"/> class with the specified SerializableCacheItemPolicy.
      /// </summary>
      public SerializableCacheItemPolicyAdapter(SerializableCacheItemPolicy original)
      {
         Original = original;
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="SerializableCacheItemPolicyAdapter"/> class with the specified SerializableCacheItemPolicyProto.
      /// </summary>
      public SerializableCacheItemPolicyAdapter(SerializableCacheItemPolicyProto proto)
      {
         // Expects both fields set on the message; ToDateTimeOffset and ToTimeSpan are called on
         // them directly.
         Original = new SerializableCacheItemPolicy
         {
            AbsoluteExpiration = proto.AbsoluteExpiration.ToDateTimeOffset(),
            SlidingExpiration = proto.SlidingExpiration.ToTimeSpan()
         };
      }

      /// <summary>
      /// Converts the current instance to a SerializableCacheItemPolicyProto.
      /// </summary>
      public SerializableCacheItemPolicyProto ToProto()
      {
         return new SerializableCacheItemPolicyProto
         {
            AbsoluteExpiration = Timestamp.FromDateTimeOffset(Original.AbsoluteExpiration),
            SlidingExpiration = Duration.FromTimeSpan(Original.SlidingExpiration)
         };
      }
   }
}
