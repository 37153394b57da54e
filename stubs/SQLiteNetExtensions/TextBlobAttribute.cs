// Stand-in for SQLiteNetExtensions, which no registry here serves: only the TextBlob attribute the
// models use. Like the real one it is an Ignore attribute to sqlite-net, so the property it marks
// gets no column of its own.
using System;
using SQLite;

namespace SQLiteNetExtensions.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class TextBlobAttribute : IgnoreAttribute
    {
        public TextBlobAttribute(string textProperty)
        {
            TextProperty = textProperty;
        }

        // The name of the text property that holds the serialised value.
        public string TextProperty { get; }
    }
}
