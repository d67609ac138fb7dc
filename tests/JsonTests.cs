/*
 * Checks the Json helpers as the panel's messages use them. Text made by Json.Encode must parse
 * back through Json.Object with large strings, non-ASCII text and number arrays intact. The typed
 * readers give null, an empty array or a FormatException when a member is missing or has the wrong
 * type.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace WelteTo.Tests
{
    public class JsonTests
    {
        [Fact]
        public void WhatThePanelSendsAndReceivesSurvivesARoundTrip()
        {
            // A 3 MiB string, the size of a large base64 PNG, must get through both directions.
            var png = new string('A', 3 * 1024 * 1024);
            string text = Json.Encode(new { id = "7", ok = true, result = new Dictionary<string, object> { { "png", png }, { "box", new[] { 0.5, 0.25 } }, { "name", "思源黑体" } } });
            var back = Json.Object(text);
            Assert.Equal("7", Json.String(back, "id"));
            var result = (Dictionary<string, object>)back["result"];
            Assert.Equal(png, Json.String(result, "png"));
            Assert.Equal("思源黑体", Json.String(result, "name"));
            // Array elements come back as raw decimals, while Json.Number converts a member to
            // double.
            Assert.Equal(new object[] { 0.5m, 0.25m }, Json.Array(result, "box"));
            Assert.Equal(0.25, Json.Number((Dictionary<string, object>)Json.Object("{\"y\":0.25}"), "y"));
        }

        [Fact]
        public void MissingAndWrongTypesGiveNullEmptyOrAnError()
        {
            var message = Json.Object("{\"id\":3,\"n\":\"1\",\"flag\":true,\"list\":{}}");
            // A number where a string is asked for gives null, just as a null message does.
            Assert.Null(Json.String(message, "id"));
            Assert.Null(Json.String(null, "id"));
            Assert.Empty(Json.Array(message, "missing"));
            Assert.Empty(Json.Array(message, "list"));
            // Number accepts no string, boolean or missing member; each of these throws.
            Assert.Throws<FormatException>(() => Json.Number(message, "n"));
            Assert.Throws<FormatException>(() => Json.Number(message, "flag"));
            Assert.Throws<FormatException>(() => Json.Number(message, "missing"));
            // Object gives null for a top-level array, invalid text and empty input alike.
            Assert.Null(Json.Object("[1,2]"));
            Assert.Null(Json.Object("not json"));
            Assert.Null(Json.Object(""));
        }
    }
}
