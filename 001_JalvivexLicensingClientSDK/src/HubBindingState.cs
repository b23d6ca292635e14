using Models;

namespace Jalvivex.Licensing.ClientSDK;

/// <summary>
/// Вся необходимая состоянию хаба информация, полученная в ответе
/// <see cref="LicensingResponse{TPayload}"/> для конкретного продукта.
/// </summary>
public sealed class HubBindingState
{
    /// <summary>
    /// Id Hub-а, соответствующий текущему состоянию Hub-а.
    /// </summary>
    public System.Guid Id { get; set; }

    /// <summary>
    /// Id подписски, к которой привязан текущий Hub.
    /// </summary>
    public System.Guid IdSubscription { get; set; }

    /// <summary>
    /// Продукт, фичи которого хочет использовать хаб.
    /// </summary>
    public string ProductSlug { get; set; } = string.Empty;

    /// <summary>
    /// Сгенерированный сервером уникальный id хаба.
    /// </summary>
    public string HubInstanceId { get; set; } = string.Empty;

    /// <summary>
    /// Сгенерированный сервером токен доступа хаба.
    /// Его использует пользователь для просмотра информации о привязке.
    /// </summary>
    public string LicenseAttachToken { get; set; } = string.Empty;

    /// <summary>
    /// Уникальный id hub-а.
    /// Сообщие сервер дальше будет принимать только от этого hub-а.
    /// </summary>
    public string HubInstallId { get; set; }

    /// <summary>
    /// Сгенерированный сервером токен доступа хаба.
    /// Его использует Hub, чтобы совершать запросы к API Hub-а.
    /// </summary>
    public string HubCredential { get; set; } = string.Empty;

    /// <summary>
    /// DTO, описывающий юридическое право (авторизацию) Hub-а
    /// использовать операции продукта.
    /// </summary>
    public Models.LicenseAssertionDto LicenseAssertion { get; set; }
        = new Models.LicenseAssertionDto();

    /// <summary>
    /// Момент привязки хаба.
    /// </summary>
    public System.DateTime BoundAtUtc { get; set; }

    // ------------------------------------------------------------------

    /// <summary>
    /// Собрать <see cref="HubBindingState"/> из ответа на привязку.
    /// </summary>
    /// <param name="response">Ответ сервера лицензирования на привязку.</param>
    /// <param name="boundAtUtc"> Переопределить дату создания</param>
    /// <exception cref="ArgumentNullException"><paramref name="response"/> — null.</exception>
    /// <exception cref="LicensingClientException">В ответе отсутствует
    /// <see cref="BindLicenseResponse.LicenseAssertion"/> — хаб не может
    /// перейти в рабочее состояние без неё.</exception>
    public static HubBindingState FromBindResponse(
        BindLicenseResponse response,
        System.DateTime? boundAtUtc= null)
    {
        // This check runs before anything reads the response, so a null response raises
        // ArgumentNullException instead of a NullReferenceException.
        if (response == null) throw new System.ArgumentNullException(nameof(response));

        // Both a missing LicenseAssertion and a missing ProductSlug end up here, so either one
        // fails the whole bind with status 422. The hub cannot run without the assertion, so no
        // partial record is ever built.
        var productSlug = response.LicenseAssertion?.ProductSlug
            ?? throw new LicensingClientException(
                   "Bind response is missing licenseAssertion.productSlug.",
                   statusCode: 422);

        // Id is a fresh Guid on every call, so two records built from the same response still get
        // different Ids. The remaining fields are taken from the response as they are, with no
        // checks. BoundAtUtc falls back to the current UTC time only when the caller passes no
        // boundAtUtc.
        return new HubBindingState
        {
            Id = System.Guid.NewGuid(),
            IdSubscription = response.IdSubscription,
            ProductSlug = productSlug,
            
            HubInstanceId = response.HubInstanceId,
            HubInstallId = response.HubInstallId,
            LicenseAttachToken = response.LicenseAttachToken,
            HubCredential = response.HubCredential,
            LicenseAssertion = response.LicenseAssertion,

            BoundAtUtc = boundAtUtc ?? System.DateTime.UtcNow
        };
    }
}
