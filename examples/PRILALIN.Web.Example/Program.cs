/*
 * Runs a create, read, update, list and delete round trip for items against the base URI in the
 * first argument, or a local default, and prints each reply. Every call builds a fresh request
 * from one JSON factory, and the later calls depend on the Id returned by the post.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using PRILALIN.Web;

namespace PRILALIN.Web.Example
{
    [DataContract]
    public class Item
    {
        /// <summary>
        /// With a serializer that honors DataMember, EmitDefaultValue false leaves an Id of 0 out
        /// of the body, as on the first post.
        /// </summary>
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public int Id { get; set; }

        [DataMember(Name = "name")]
        public String Name { get; set; }

        public override String ToString()
        {
            return Id + " " + Name;
        }
    }

    public static class Program
    {
        public static void Main(String[] args)
        {
            var factory = new HttpRequestFactory(args.Length > 0 ? args[0] : "http://127.0.0.1:3000", HttpContentType.JSON);

            // The posted item has no Id, so the Id in the server's reply is what the later
            // "items/" paths are built from.
            var created = factory.Create("items").Post<Item, Item>(new Item { Name = "first" });
            Console.WriteLine("created: " + created);

            Console.WriteLine("read: " + factory.Create("items/" + created.Id).Get<Item>());

            created.Name = "changed";
            Console.WriteLine("changed: " + factory.Create("items/" + created.Id).Put<Item, Item>(created));

            Console.WriteLine("listed: " + String.Join(", ", factory.Create("items").Get<List<Item>>()));

            factory.Create("items/" + created.Id).Delete();
            Console.WriteLine("deleted: " + created.Id);
        }
    }
}
