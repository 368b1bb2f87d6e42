// Stand-in for the outside weaver utility library (not available here): the I18N document
// attributes under both of its names. The Calvanex* attributes derive from the Lessokaji* ones, so
// one family is found whichever name marked a member.
using System.Reflection;

namespace LessokajiWeaverUtilities.Utilities
{
    public static class I18N
    {
        /// <summary>Locale tag picking the translations ("en", "ja", ...); null or "" for the default.</summary>
        public static string Locale { get; set; }

        [AttributeUsage(AttributeTargets.All, Inherited = true)]
        public class DocumentAttribute : Attribute
        {
            public string Name { get; set; }
            public string Description { get; set; }
            public string Content { get; set; }
        }

        [AttributeUsage(AttributeTargets.All, Inherited = true, AllowMultiple = true)]
        public class DocumentTranslationAttribute : Attribute
        {
            public string Name { get; set; }
            public string Description { get; set; }
            public string Content { get; set; }
            public string locale { get; set; }
        }

        /// <summary>The member's document, with the name and description of the current locale where it has them.</summary>
        public static DocumentAttribute GetDocument(this MemberInfo m)
        {
            var doc = m.GetCustomAttribute<DocumentAttribute>(true);
            var tr = string.IsNullOrEmpty(Locale) ? null : m.GetCustomAttributes<DocumentTranslationAttribute>(true).FirstOrDefault(t => t.locale != null && Locale.StartsWith(t.locale));
            if (doc == null || tr == null) return doc;
            return new DocumentAttribute { Name = tr.Name ?? doc.Name, Description = tr.Description ?? doc.Description, Content = tr.Content ?? doc.Content };
        }
    }
}

namespace CalvanexWeaverUtilities.Utilities
{
    public static class I18N
    {
        public class DocumentAttribute : LessokajiWeaverUtilities.Utilities.I18N.DocumentAttribute { }
        public class DocumentTranslationAttribute : LessokajiWeaverUtilities.Utilities.I18N.DocumentTranslationAttribute { }
    }
}
