namespace LANDETRO.MimeCOM
{
    using System;
    using System.Collections.ObjectModel;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The header fields of one entity, in the order the entity holds them; returned by
    /// IMimeEntity.GetHeaders.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class HeaderCollectionClass : Collection<IHeaderField>
    {
    }
}
