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
        // The name of the text property that would hold the serialised value; nothing here fills it.
        public TextBlobAttribute(string textProperty)
        {
        }
    }
}
