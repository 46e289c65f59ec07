namespace ObveTro {
   using System;

   /// <summary>
   /// Event argument to hold count of files during synchronization.
   /// </summary>
   public class SyncEventArgs: EventArgs {
      /// <summary>
      /// Counts for each side are reported separately, so a sync may touch different numbers of
      /// files on the device and on the PC.
      /// </summary>
      public int DeviceCount;
      public int PCCount;

      /// <summary>
      /// Default constructor.
      /// </summary>
      /// <param name="deviceCount">Number of files synchronized on device.</param>
      /// <param name="pcCount">Number of files synchronized on PC.</param>
      public SyncEventArgs(int deviceCount, int pcCount) {
         DeviceCount = deviceCount;
         PCCount = pcCount;
      }
   }
}
