/*
 * Declares the Shell automation interfaces the client uses to read a file's detail columns: a
 * Folder yields its FolderItems, one item is looked up by name, and Folder.GetDetailsOf reads
 * column text. Each interface is a ComImport, so its calls go through slots in declaration order;
 * the DummyN methods only hold slots so that the members in use keep their positions.
 */
namespace Shell32
{
   using System.Collections;
   using System.Reflection;
   using System.Runtime.CompilerServices;
   using System.Runtime.InteropServices;

   [ComImport]
   [DefaultMember("Title")]
   [Guid("BBCBDE60-C3FF-11CE-8350-444553540000")]
   [TypeIdentifier]
   public interface Folder
    {
        [DispId(0)]
        string Title
        {
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Placeholder slots; deleting or reordering any of them moves Items and GetDetailsOf onto
        /// other COM methods.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public void Dummy1();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public void Dummy2();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public void Dummy3();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743812)]
        [return: MarshalAs(UnmanagedType.Interface)]
        FolderItems Items();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public void Dummy4();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public void Dummy5();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public void Dummy6();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public void Dummy7();

        /// <summary>
        /// ReceiverClient calls this with a null item to get a column's name, and with a FolderItem
        /// to get that item's value in the same column.
        /// </summary>
        [DispId(1610743817)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetDetailsOf([In][MarshalAs(UnmanagedType.Struct)] object vItem, [In] int iColumn);
    }

    [ComImport]
    [DefaultMember("Name")]
    [Guid("FAC32C80-CBE4-11CE-8350-444553540000")]
    [TypeIdentifier]
    public interface FolderItem
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        public void Dummy1();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public void Dummy2();

        [DispId(0)]
        string Name
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }

    [ComImport]
    [Guid("744129E0-CBE5-11CE-8350-444553540000")]
    [TypeIdentifier]
    public interface FolderItems : IEnumerable
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        public void Dummy1();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public void Dummy2();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public void Dummy3();

        /// <summary>
        /// The index is marshalled as a variant; ReceiverClient passes a file name here rather than
        /// a number.
        /// </summary>
        [DispId(1610743811)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        FolderItem Item([In][Optional][MarshalAs(UnmanagedType.Struct)] object index);
    }
}
