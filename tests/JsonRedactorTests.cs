/*
 * Tests JsonRedactor. Redact replaces values under credential-like property names with
 * "[REDACTED]", whatever their case or depth, and even when the value is an object, an array or
 * null. ContainsForbiddenMaterial flags unredacted names of that kind and values shaped like
 * bearer tokens or JWTs. The event store must refuse such material before writing.
 */
using System.Text.Json;

namespace LanroTec.Connector.Tests;

public sealed class JsonRedactorTests
{
    private static JsonElement Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        // Clone lets the element outlive the document that using disposes.
        return document.RootElement.Clone();
    }

    [Fact]
    public void RedactReplacesCredentialNamedValuesAtAnyDepthWhateverTheirCase()
    {
        JsonElement redacted;
        using (var document = JsonDocument.Parse("""{"Authorization":"Bearer a","body":{"access_token":"t","Set-Cookie":["c"],"list":[{"X-API-Key":1,"round":2}],"SESSION_ID":{"x":1}},"password":null,"name":"miner"}"""))
            redacted = JsonRedactor.Redact(document.RootElement);

        Assert.Equal("""{"Authorization":"[REDACTED]","body":{"access_token":"[REDACTED]","Set-Cookie":"[REDACTED]","list":[{"X-API-Key":"[REDACTED]","round":2}],"SESSION_ID":"[REDACTED]"},"password":"[REDACTED]","name":"miner"}""", redacted.GetRawText());
        Assert.False(JsonRedactor.ContainsForbiddenMaterial(redacted));
    }

    [Theory]
    [InlineData("""{"refreshToken":"abc"}""", true)]
    [InlineData("""{"cookie":{"value":"[REDACTED]"}}""", true)]
    [InlineData("""{"note":"Bearer abc.def"}""", true)]
    [InlineData("""[{"note":"x eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxIn0.c2ln"}]""", true)]
    [InlineData("""{"note":"the bearer of news","secret":"[REDACTED]"}""", false)]
    public void ForbiddenMaterialIsUnredactedCredentialNamesOrCredentialLookingValues(string json, bool forbidden)
    {
        Assert.Equal(forbidden, JsonRedactor.ContainsForbiddenMaterial(Parse(json)));
    }

    [Fact]
    public void StoreRefusesForbiddenMaterialAndWritesNothing()
    {
        TestHome.Enter();
        var leaked = new ConnectorEvent("WS_EVENT", "chat", DateTimeOffset.UtcNow, Parse("""{"note":"Bearer abc"}"""));

        Assert.Throws<InvalidDataException>(() => new ConnectorEventStore().AppendAsync(leaked).GetAwaiter().GetResult());
        // A refused event must not even create the event log.
        Assert.False(File.Exists(AppPaths.EventLog));
    }
}
