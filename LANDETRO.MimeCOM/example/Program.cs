/*
 * Loads the message named by the single argument into a MimeEntityClass and walks it depth first.
 * Print writes one summary line and the trimmed headers for an entity, then calls itself on each
 * child with four more spaces of indent.
 */
namespace MimeTree
{
    using System;
    using LANDETRO.MimeCOM;

    /// <summary>
    /// Prints the entity tree of the .eml file given on the command line, read through the MIME
    /// component's interfaces.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: MimeTree MESSAGE.eml");
                // Exit code 2 means wrong usage and 0 means the tree was printed.
                return 2;
            }
            Print(new MimeEntityClass(args[0]), "");
            return 0;
        }

        static void Print(IMimeEntity entity, string indent)
        {
            Console.WriteLine("{0}{1} charset={2} file={3} multipart={4} data={5} bytes", indent, entity.ContentType,
                entity.Charset, entity.FileName, entity.IsMultipart, ((byte[])entity.GetData()).Length);
            foreach (IHeaderField header in entity.GetHeaders())
            {
                Console.WriteLine("{0}  {1}: {2}", indent, header.Name, header.Value.Trim());
            }
            foreach (IMimeEntity child in entity.Children)
            {
                Print(child, indent + "    ");
            }
        }
    }
}
