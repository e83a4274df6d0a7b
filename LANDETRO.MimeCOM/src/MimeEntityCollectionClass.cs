namespace LANDETRO.MimeCOM
{
    using System;
    using System.Collections.ObjectModel;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The direct child entities of a multipart entity, in message order; returned by
    /// IMimeEntity.Children.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class MimeEntityCollectionClass : Collection<IMimeEntity>
    {
    }
}
