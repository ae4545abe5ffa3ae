// Stand-in for Windows.ApplicationModel.Resources.ResourceLoader: reads the strings that the
// module ships in its .resw files beside the program.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Windows.ApplicationModel.Resources
{
    public class ResourceLoader
    {
        /// <summary>
        /// ms-appx:///Folder/File/Key is the value of Key in Folder/File.resw.
        /// </summary>
        public string GetStringForUri(Uri uri)
        {
            var parts = uri.AbsolutePath.Trim('/').Split('/');
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, parts[0], parts[1] + ".resw");
            return XDocument.Load(file).Root.Elements("data").First(data => (string)data.Attribute("name") == parts[2]).Element("value").Value;
        }
    }
}
