/*
 * Calls MainForm's private JSON editing methods by reflection and pins their exact output text.
 * The checks cover spacing, commas, escaping and how keys are matched.
 */
using System.Reflection;
using Xunit;

namespace ZenveRa.Tests
{
    /// <summary>
    /// The rules by which Apply edits a settings.json that it does not own.
    /// </summary>
    public class JsonRulesTests
    {
        /// <summary>
        /// Each call builds a fresh MainForm, invokes the named private instance method with json,
        /// key and value, and disposes the form.
        /// </summary>
        private static string Upsert(string name, string json, string key, object value)
        {
            using (var form = new MainForm())
                return (string)typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new[] { json, key, value });
        }

        [Fact]
        public void UpsertJsonFieldReplacesInPlaceOrInsertsBeforeTheLastBrace()
        {
            Assert.Equal("{\"a\": 1, \"k\": \"new\", \"b\": 2}", Upsert("UpsertJsonField", "{\"a\": 1, \"k\" :  \"old\", \"b\": 2}", "k", "new"));
            // Insertion goes just before the last brace. For "{}" that gives "{" + two spaces +
            // entry + newline + "}". After an existing field, the whitespace before the brace is
            // replaced by a comma and a new indented line. Empty text yields a whole new object.
            Assert.Equal("{  \"k\": \"v\"\n}", Upsert("UpsertJsonField", "{}", "k", "v"));
            Assert.Equal("{\n  \"a\": 1,\n  \"k\": \"v\"\n}", Upsert("UpsertJsonField", "{\n  \"a\": 1\n}", "k", "v"));
            Assert.Equal("{\n  \"k\": \"v\"\n}", Upsert("UpsertJsonField", "", "k", "v"));
            // Dots in a key are literal: "aXb" is not "a.b".
            Assert.Equal("{\"aXb\": \"x\",\n  \"a.b\": \"v\"\n}", Upsert("UpsertJsonField", "{\"aXb\": \"x\"}", "a.b", "v"));
            // A backslash and a quote in the value come out escaped as \\ and \".
            Assert.Equal("{  \"k\": \"a\\\\b\\\"c\"\n}", Upsert("UpsertJsonField", "{}", "k", "a\\b\"c"));
        }

        [Fact]
        public void UpsertJsonBoolReplacesALiteralOrInserts()
        {
            Assert.Equal("{\"k\": true}", Upsert("UpsertJsonBool", "{\"k\":false}", "k", true));
            Assert.Equal("{\n  \"a\": \"x\",\n  \"k\": false\n}", Upsert("UpsertJsonBool", "{\n  \"a\": \"x\"\n}", "k", false));
        }
    }
}
