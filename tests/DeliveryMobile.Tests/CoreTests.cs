/*
 * Checks the app's protocol rules through its own response factories, with the server's side of
 * each exchange rebuilt locally from the same secret constant. A response is accepted only when
 * its Signature header is an HMAC over the request headers plus the body. An encrypted bonus reply
 * is verified as an envelope first and then decrypted into a customer. Token life and confirmation
 * are read from the token's middle segment. Sign, Headers and Base64Url are pure helpers, and the
 * tests share no state.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using DeliveryMobile;

namespace DeliveryMobile.Tests;

// Правила протокола API доставки, проверяемые через собственный код приложения (Create-методы ответов, токен)
public class CoreTests
{
    const string Secret = "alvavio-delivery-secret-2024";
    /// <summary>
    /// Request headers joined by newlines in the form the app passes to Create. The signature
    /// covers this prefix, so a signature made for another path fails.
    /// </summary>
    const string RequestHeaders = "GET\n127.0.0.1:5080/api/1/getCityList?login=alvavio\n1";

    // Подпись так, как ее ставит сервер: Base64(HMACSHA256(секрет, заголовки запроса + тело ответа))
    static string Sign(string data) =>
        Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Secret), Encoding.UTF8.GetBytes(data)));

    static System.Net.Http.Headers.HttpResponseHeaders Headers(string signature)
    {
        // An unused response message supplies an empty header collection. TryAddWithoutValidation
        // stores the Base64 signature without header-format parsing.
        var headers = new HttpResponseMessage().Headers;
        headers.TryAddWithoutValidation("Signature", signature);
        return headers;
    }

    /// <summary>
    /// Only the '=' padding is stripped, as in token segments; '+' and '/' are left as they are.
    /// </summary>
    static string Base64Url(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=');

    /// <summary>
    /// Every Create call gets the same header string, so the only thing that varies is what the
    /// signature was computed over.
    /// </summary>
    [Fact]
    public void ResponseCreate_AcceptsOnlyBodySignedForThisRequest()
    {
        var body = "{\"errorCode\":0,\"revision\":3,\"cityList\":[{\"id\":\"0b8f2a3e-6a52-4c55-9c55-2f9c1c0b5a11\",\"name\":\"Казань\",\"region\":\"Татарстан\"}]}";

        // Valid case: the signature is computed over exactly the headers and body that are passed,
        // so Create parses the body, with revision 3 and one city.
        var ok = ApiDeliveryWorker.GetCityListResponse.Create(body, RequestHeaders, Headers(Sign(RequestHeaders + body)));
        Assert.NotNull(ok);
        Assert.Equal(3, ok.Revision);
        Assert.Equal("Казань", ok.CityList.Single().Name);

        // тело подменено после подписи
        var forged = body.Replace("\"revision\":3", "\"revision\":4");
        // Both negative cases return null instead of throwing. In the first, the signature still
        // covers revision 3 while the body says 4. In the second, it covers the same body under a
        // different request path.
        Assert.Null(ApiDeliveryWorker.GetCityListResponse.Create(forged, RequestHeaders, Headers(Sign(RequestHeaders + body))));
        // подпись от другого запроса
        Assert.Null(ApiDeliveryWorker.GetCityListResponse.Create(body, RequestHeaders, Headers(Sign(RequestHeaders.Replace("getCityList", "getStopList") + body))));
    }

    [Fact]
    public void EncryptedBonusReply_IsDecryptedIntoCustomer()
    {
        var inner = "{\"errorCode\":0,\"name\":\"Анна\",\"phone\":\"+79990001122\",\"balance\":150.5}";

        // шифрование как на сервере: Base64(IV + AES-256-CBC), ключ SHA256(секрет)
        using var aes = Aes.Create();
        // SHA256 of the secret gives the 32-byte key that AES-256 needs, and GenerateIV gives a
        // random 16-byte IV.
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(Secret));
        aes.GenerateIV();
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(inner), aes.IV);
        // The IV is prepended to the ciphertext before Base64, and UtilShared.Decrypt reads this
        // layout back.
        var data = Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());

        // Only the outer JSON envelope is signed; the encrypted payload travels inside it as the
        // data string.
        var outer = "{\"errorCode\":0,\"errorMessage\":null,\"data\":\"" + data + "\"}";
        var headers = "POST\n127.0.0.1:5080/api/1/bonus/getCustomer?login=alvavio\n2";

        // Two steps: the signed envelope is verified and parsed first, then its Data is decrypted
        // and parsed by GetCustomerResponse.Create, which takes no signature.
        var encrypted = ApiDeliveryWorker.Bonus.GetCustumerEncryptResponse.Create(outer, headers, Headers(Sign(headers + outer)));
        Assert.NotNull(encrypted);

        var customer = ApiDeliveryWorker.Bonus.GetCustomerResponse.Create(UtilShared.Decrypt(encrypted.Data));
        Assert.Equal("Анна", customer.Name);
        Assert.Equal(150.5m, customer.Balance);

        // данные, зашифрованные другим ключом, не читаются
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes("other-secret"));
        // Same IV but a different key, so CBC decryption fails or yields bytes that do not parse,
        // and the chain ends in null.
        var alien = Convert.ToBase64String(aes.IV.Concat(aes.EncryptCbc(Encoding.UTF8.GetBytes(inner), aes.IV)).ToArray());
        Assert.Null(ApiDeliveryWorker.Bonus.GetCustomerResponse.Create(UtilShared.Decrypt(alien)));
    }

    [Fact]
    public void AccessToken_LifeAndConfirmationComeFromPayload()
    {
        // Only the middle payload is read, so the placeholder first and last segments are enough
        // and these helpers never check the signature segment.
        var confirmed = "h." + Base64Url("{\"life\":45,\"phone\":\"+79990001122\",\"isConfirm\":true}") + ".s";
        var anonymous = "h." + Base64Url("{\"life\":10,\"phone\":null,\"isConfirm\":false}") + ".s";

        Assert.Equal(45, ApiDeliveryWorker.AccessTokenResponse.GetLife(confirmed));
        Assert.Equal(10, ApiDeliveryWorker.AccessTokenResponse.GetLife(anonymous));
        // A string without a decodable payload falls back to a life of 30.
        Assert.Equal(30, ApiDeliveryWorker.AccessTokenResponse.GetLife("not-a-token"));

        // IsConfirm is true only when the payload has isConfirm set and its phone equals the one
        // passed in. A different phone or an unconfirmed token both give false.
        Assert.True(ApiDeliveryWorker.AccessTokenResponse.IsConfirm("+79990001122", confirmed));
        Assert.False(ApiDeliveryWorker.AccessTokenResponse.IsConfirm("+79990003344", confirmed));
        Assert.False(ApiDeliveryWorker.AccessTokenResponse.IsConfirm("+79990001122", anonymous));
    }
}
