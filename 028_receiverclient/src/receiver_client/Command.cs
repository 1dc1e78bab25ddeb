namespace receiver_client
{
   /// <summary>
   /// Commands RunCommand dispatches on; Help is also the Arguments default.
   /// </summary>
   internal enum Command
   {
      AddObdetiaImport = 0,
      Help = 1,
   }
}
