/*
 * Exercises HtmlParser on a fixed page with entities, a comment, unquoted and single-quoted
 * attributes, two forms, meta tags and a script, then on malformed markup. Names flattens
 * parser.Tags into strings, quoting text nodes and prefixing closing tags with a slash, so one
 * assertion can check the whole tag sequence. The tests also check Owner links between tags,
 * source offsets, lookups whose names and values ignore case, the form and meta collections with
 * their events, what each ParseMethod keeps, and that a new Parse replaces the previous results.
 */
using System.Collections.Generic;
using System.Linq;
using Expand.Net;
using Xunit;

namespace Expand.Net.Tests
{
    /// <summary>
    /// Holds no state; each test creates its own parser.
    /// </summary>
    public class HtmlTests
    {
        /// <summary>
        /// The comment hides a form tag and the script writes "&lt;form&gt;" inside a string;
        /// neither may count as a form, which is why Forms.Count is expected to be 2. The textarea
        /// holds "&lt;b&gt;" as plain text.
        /// </summary>
        const string Page =
            "<!DOCTYPE html>\n<html><head><title>Shop &amp; more</title>\n" +
            "<meta name=\"keywords\" content=\"a, b\">\n<meta http-equiv='Refresh' content=\"5; url=/next\">\n" +
            "<link rel=stylesheet href=\"/s.css\"><!-- <form name=hidden> --></head>\n" +
            "<body><a href=\"/x?a=1&amp;b=2\">Home</a> <img src=\"logo.png\" alt='Logo'>\n" +
            "<table border=1><tr><td>One</td><td>Two</td></tr></table>\n" +
            "<form name=\"login\" action=\"/login\" method=\"post\"><p><input type=\"text\" name=\"user\">" +
            "<input type=password name=pass></p><select name=\"lang\"><option value=\"en\" selected>English</option></select>" +
            "<textarea name=\"note\">x <b> y</textarea><input type=\"submit\" disabled/></form>\n" +
            "<form name=\"search\" action=\"/find\" method=\"get\"><input name=\"q\"></form>\n" +
            "<script>if (a < b && c > d) document.write(\"<form>\");</script></body></html>";

        static List<string> Names(HtmlParser parser)
        {
            List<string> names = new List<string>();
            foreach (HtmlTag tag in parser.Tags)
                names.Add(tag.IsText ? "'" + tag.TagSource + "'" : (tag.IsClosingTag ? "/" : "") + tag.Name);
            return names;
        }

        [Fact]
        public void PageGivesTagsFormsAndMetaTagsWithOneEventEach()
        {
            HtmlParser parser = new HtmlParser();
            List<HtmlForm> formEvents = new List<HtmlForm>();
            List<HtmlMetaTag> metaEvents = new List<HtmlMetaTag>();
            // The handler asserts while parsing is still running, so the form must already have
            // its action when its event fires.
            parser.ParseForm += delegate(object sender, ParseFormEventArgs e) { formEvents.Add(e.Form); Assert.NotEmpty(e.Form.Action); };
            parser.ParseMetaTag += delegate(object sender, ParseMetaTagEventArgs e) { metaEvents.Add(e.MetaTag); };
            parser.Parse(Page);

            // The DOCTYPE and the comment produce no entries, and neither do the newlines and
            // single spaces between tags, so whitespace-only text is dropped. The script and
            // textarea contents each stay a single text node, with their < and > characters
            // intact.
            Assert.Equal(new[] {"html", "head", "title", "'Shop &amp; more'", "/title", "meta", "meta", "link", "/head",
                "body", "a", "'Home'", "/a", "img", "table", "tr", "td", "'One'", "/td", "td", "'Two'", "/td", "/tr", "/table",
                "form", "p", "input", "input", "/p", "select", "option", "'English'", "/option", "/select",
                "textarea", "'x <b> y'", "/textarea", "input", "/form", "form", "input", "/form",
                "script", "'if (a < b && c > d) document.write(\"<form>\");'", "/script", "/body", "/html"}, Names(parser));

            HtmlTag title = parser.Tags.TagByName("TITLE");
            // Text keeps the entity as written; attribute values, by contrast, come back decoded
            // (see href below).
            Assert.Equal("Shop &amp; more", title.Text);
            Assert.Same(parser.Tags.TagByName("head"), title.Owner);
            // The title's NextTag is its text node, and that node's Owner is the title itself.
            Assert.Same(title, title.NextTag.Owner);
            // InnerTextPos is the offset in the source string where the element's text begins.
            Assert.Equal(Page.IndexOf("Shop"), title.InnerTextPos);
            // Two places after the title comes /title, whose Owner is head: a closing tag belongs
            // to the parent of the element it closes.
            Assert.Same(title.Owner, parser.Tags[parser.Tags.IndexOf(title) + 2].Owner);

            HtmlTag link = parser.Tags.TagByName("a");
            // AttributeValue decodes &amp; while TagSource keeps the raw markup.
            Assert.Equal("/x?a=1&b=2", link.Attributes.AttributeValue("href"));
            Assert.Equal("<a href=\"/x?a=1&amp;b=2\">", link.TagSource);
            Assert.Equal("Home", link.Text);
            HtmlAttribute href = link.Attributes[0];
            Assert.Same(link, href.Owner);
            // For an attribute, InnerTextPos points at the value's first character, just past the
            // opening quote.
            Assert.Equal(Page.IndexOf("/x?a"), href.InnerTextPos);
            Assert.Equal("stylesheet", parser.Tags.TagByName("link").Attributes.AttributeValue("rel"));
            // The value "LOGO.png" still finds src="logo.png", so value matching ignores case.
            Assert.Equal("Logo", parser.Tags.TagByAttributeName("img", "src", "LOGO.png").Attributes.AttributeValue("alt"));
            Assert.Equal("1", parser.Tags.TagByName("table").Attributes.AttributeValue("border"));
            // Counting from html at 0: td at 16, One 17, /td 18, so 19 is the second cell.
            HtmlTag secondCell = parser.Tags[19];
            Assert.Equal("Two", secondCell.Text);
            // A cell's Owner is its row, not the table.
            Assert.Same(parser.Tags.TagByName("tr"), secondCell.Owner);

            Assert.Equal(2, parser.MetaTags.Count);
            Assert.Equal("keywords", parser.MetaTags[0].MetaName);
            Assert.Equal("a, b", parser.MetaTags[0].Content);
            Assert.Equal("Refresh", parser.MetaTags[1].HttpEquiv);
            // Events fire in document order and carry the same objects that MetaTags holds.
            Assert.Equal(new[] {parser.MetaTags[0], parser.MetaTags[1]}, metaEvents);

            Assert.Equal(2, parser.Forms.Count);
            HtmlForm login = parser.Forms.FormByName("LOGIN");
            Assert.Equal(new[] {login, parser.Forms[1]}, formEvents);
            Assert.Equal("/login", login.Action);
            Assert.Equal("post", login.Method);
            // The two inputs, the select, the textarea and the submit input are controls; p,
            // option and the text nodes are not.
            Assert.Equal(5, login.Controls.Count);
            // The submit input has no name, and AttributeValue returns "" for a missing attribute.
            Assert.Equal(new[] {"user", "pass", "lang", "note", ""}, new[] {login.Controls[0].Attributes.AttributeValue("name"),
                login.Controls[1].Attributes.AttributeValue("name"), login.Controls[2].Attributes.AttributeValue("name"),
                login.Controls[3].Attributes.AttributeValue("name"), login.Controls[4].Attributes.AttributeValue("name")});
            // In "disabled/>" the slash does not become part of the attribute name.
            Assert.NotNull(login.Controls[4].Attributes.AttributeByName("disabled"));
            // An attribute written without a value has an empty Value.
            Assert.Equal("", parser.Tags.TagByName("option").Attributes.AttributeByName("selected").Value);
            HtmlForm search = parser.Forms.FormByName("search");
            Assert.Equal("/find", search.Action);
            Assert.Equal("get", search.Method);
            Assert.Equal("q", search.Controls.First.Attributes.AttributeValue("name"));
            Assert.Single(search.Controls);

            // A second parse replaces the results of the first.
            parser.Parse("<p>x</p>");
            Assert.Equal(0, parser.Forms.Count + parser.MetaTags.Count);
            // "<p>x</p>" yields p, the text node and /p.
            Assert.Equal(3, parser.Tags.Count);
        }

        [Fact]
        public void ParseMethodKeepsOnlyItsKind()
        {
            HtmlParser parser = new HtmlParser();
            parser.ParseMethod = ParseMethod.TextOnly;
            parser.Parse(Page);
            // The seven text nodes are the title, Home, One, Two, English, the textarea text and
            // the script.
            Assert.Equal(7, parser.Tags.Count);
            Assert.All(parser.Tags.Cast<HtmlTag>(), tag => Assert.True(tag.IsText));
            Assert.Equal("Home", parser.Tags[1].TagSource);
            // NextTag skips the dropped tags: Home links directly to One.
            Assert.Same(parser.Tags[2], parser.Tags[1].NextTag);
            // Forms are collected even when only text is kept.
            Assert.Equal(2, parser.Forms.Count);

            parser.ParseMethod = ParseMethod.TagsOnly;
            parser.Parse(Page);
            // The 47 entries of the full parse minus its 7 text nodes.
            Assert.Equal(40, parser.Tags.Count);
            Assert.All(parser.Tags.Cast<HtmlTag>(), tag => Assert.False(tag.IsText));
            // With no text node after it, the title's Text is expected to be its own tag source.
            Assert.Equal("<title>", parser.Tags.TagByName("title").Text);
            // Index 38 is /body; the last of the 40 is /html, which ends the NextTag chain.
            Assert.Same(parser.Tags.Last, parser.Tags[38].NextTag);
            Assert.Null(parser.Tags.Last.NextTag);
        }

        [Fact]
        public void MalformedMarkupStillParses()
        {
            HtmlParser parser = new HtmlParser();
            // Holds a "<" followed by a space, a "<" followed by a digit, unclosed form, div, b
            // and i elements, a stray </span>, a quoted attribute value containing ">", and an
            // input that ends without ">".
            parser.Parse("a < b <form action=go><div><input name=x checked></span> 3<4 <b>bold <i title=\"x>y\" nowrap");

            // A "<" that is followed by a space or a digit stays part of the text.
            Assert.Equal(new[] {"'a < b '", "form", "div", "input", "/span", "' 3<4 '", "b", "'bold '", "i"}, Names(parser));
            HtmlTag input = parser.Tags.TagByName("input");
            // An attribute written without a value has an empty value.
            Assert.Equal("", input.Attributes.AttributeValue("checked"));
            // The input counts as a control of the unclosed form even with the div between them.
            Assert.Same(input, parser.Forms[0].Controls[0]);
            // A closing tag that matches nothing closes nothing.
            Assert.Same(parser.Tags.TagByName("div"), parser.Tags.TagByName("span").Owner);
            HtmlTag italic = parser.Tags.Last;
            // The quoted ">" does not end the tag.
            Assert.Equal("x>y", italic.Attributes.AttributeValue("title"));
            Assert.Equal("nowrap", italic.Attributes[1].Name);
            // The unclosed b owns every tag parsed after it.
            Assert.Same(parser.Tags.TagByName("b"), italic.Owner);
            Assert.Equal("go", parser.Forms[0].Action);
        }
    }
}
