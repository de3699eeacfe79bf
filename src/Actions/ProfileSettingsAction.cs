/*
 * Drives a Telegram bot's personal profile settings screen: it renders the profile text and inline
 * keyboard, links and confirms an external RTTF profile, switches the display name, and picks the
 * interface language. Every button's callback data is a constant prefix, an underscore, the player
 * id and sometimes a value. The switch and language handlers parse that data back with
 * Helper.TryParseCallbackLink against the same prefix. Linking is a two-step dialog:
 * AskLinkWithRTTFAsync sends a force-reply prompt and registers RttfLinkCommandData with the
 * Dialog, and LinkWithRTTFAsync later handles the user's reply. Message removals and callback
 * answers are queued through AddDeferred, while the main reply or edit is awaited.
 */
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Extensions;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.Commands.Models;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Dialogs;
using ALDENO.Exceptions;
using ALDENO.ExternalRatings.Abstractions;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.Services.Abstractions;
using ALDENO.Translations;
using ALDENO.Types;

namespace ALDENO.Actions;

public class ProfileSettingsAction : ActionsBase
{
    private ILogger<ProfileSettingsAction> _logger;
    private IRttfRepository _rttfRepository;
    private ITelegramBotClient _botClient;
    private Dialog _dialog;
    private IExternalProfileProvider _externalProfileProvider;
    private IPlayerRepository _playerRepository;
    /// <summary>
    /// These constants are callback-data prefixes; USE_RTTF_NAME and SELECT_PROFILE_LANGUAGE are
    /// used both to build and to parse data here, so renaming one changes both sides at once but
    /// not buttons already sent.
    /// </summary>
    public const string LINK_RTTF = "LinkRTTF";
    public const string USE_RTTF_NAME = "UseRTTFName";
    public const string CHECK_PROFILE = "CheckRTTFProfile";
    public const string SHOW_PROFILE_LANGUAGE = "ShowProfileLanguage";
    public const string SELECT_PROFILE_LANGUAGE = "SelectProfileLanguage";
    public const string SHOW_PROFILE_SETTINGS = "ShowProfileSettings";

    public ProfileSettingsAction(ILogger<ProfileSettingsAction> logger, IDbService database, BotSettings botSettings,
        IRttfRepository rttfRepository, ITelegramBotClient botClient, Dialog dialog, IExternalProfileProvider externalProfileProvider,
        IPlayerRepository playerRepository)
        : base(logger, database, botSettings)
    {
        _logger = logger;
        _rttfRepository = rttfRepository;
        _botClient = botClient;
        _dialog = dialog;
        _externalProfileProvider = externalProfileProvider;
        _playerRepository = playerRepository;
    }

    /// <summary> Показать настройки профиля пользователя </summary>
    public async Task ShowPersonalSettingsAsync(Message message, PlayerModel player, CancellationToken cancellationToken)
    {
        // In a group chat the triggering command is removed when allowed, and the settings are
        // always sent to the user's personal chat instead, so a group never shows them.
        if (IsRemoveCommandAllowed() && message.Chat.Type != ChatType.Private)
        {
            AddDeferred(_botClient.TryRemoveMessage(_logger, message, cancellationToken));
        }

        var translation = player.GetTranslation();
        var text = GenerateProfileText(player, translation);
        var keyboard = GenerateProfileKeyboard(player, translation);

        // TelegramUserId must be set; on null, .Value throws InvalidOperationException before
        // anything is sent.
        await _botClient.SafeRespondPersonalMessage(_logger, _database, player.TelegramUserId!.Value, text, cancellationToken, keyboard);
    }

    /// <summary>
    /// Picks one of three states: no linked id gives the plain no-link text; linked but unconfirmed
    /// formats the profile link together with the Telegram user id; confirmed gives the link plus
    /// the name-switch hint. The result is wrapped in Settings_profile with a link to the user.
    /// </summary>
    private string GenerateProfileText(PlayerModel player, TranslationBase translation)
    {
        string profileText;
        if (!player.RttfUserId.HasValue)
        {
            profileText = translation.Settings_profile_No_RTTF;
        }
        else if (!player.IsRttfProfileConfirmed)
        {
            profileText = string.Format(translation.Settings_profile_RTTF_not_confirmed, _externalProfileProvider.CreateProfileLink(player.RttfUserId.Value, player.RttfUsername), player.TelegramUserId!.Value);
        }
        else
        {
            profileText = _externalProfileProvider.CreateProfileLink(player.RttfUserId.Value, player.RttfUsername);
            profileText += translation.Settings_profile_RTTF_switch_name_hint;
        }

        var name = player.GetDisplayName();
        return string.Format(translation.Settings_profile, player.ToUserLink(name), profileText);
    }

    /// <summary>
    /// Builds two or three rows: a confirm row only while the link is unconfirmed, a name toggle
    /// only once confirmed, and then a link row and a language row, which are always present.
    /// </summary>
    private static InlineKeyboardMarkup GenerateProfileKeyboard(
        PlayerModel player,
        TranslationBase translation)
    {
        var buttons = new List<InlineKeyboardButton[]>();

        if (player.RttfUserId.HasValue && !player.IsRttfProfileConfirmed)
        {
            buttons.Add(
            [
                new InlineKeyboardButton(translation.Settings_profile_button_Confirm_RTTF)
                {
                    CallbackData = GetCheckProfileLink(player)
                }
            ]);
        }

        if (player.RttfUserId.HasValue && player.IsRttfProfileConfirmed)
        {
            // The toggle offers the opposite of the current setting: with UseRttfName false the
            // button carries true, and the reverse, so each press flips it.
            buttons.Add(
            [
                !player.UseRttfName
                    ? new InlineKeyboardButton(translation.Settings_profile_button_Use_RTTF_name)
                    {
                        CallbackData = GetUseRttfNameLink(player, true)
                    }
                    : new InlineKeyboardButton(translation.Settings_profile_button_Use_Telegram_name)
                    {
                        CallbackData = GetUseRttfNameLink(player, false)
                    }
            ]);
        }

        // Both labels share the same callback data; only the wording changes between first-time
        // linking and relinking.
        buttons.Add(
        [
            !player.RttfUserId.HasValue
                ? new InlineKeyboardButton(translation.Settings_profile_button_Link_RTTF)
                {
                    CallbackData = GetEditRttfLink(player)
                }
                : new InlineKeyboardButton(translation.Settings_profile_button_Link_new_RTTF)
                {
                    CallbackData = GetEditRttfLink(player)
                }
        ]);

        buttons.Add(
        [
            new InlineKeyboardButton(translation.Settings_profile_button_Language)
            {
                CallbackData = GetProfileLanguagesLink(player)
            }
        ]);

        return new InlineKeyboardMarkup(buttons);
    }

    /// <summary>
    /// callbackQuery is null when LinkWithRTTFAsync re-asks after a failed attempt; then there is
    /// no button message to remove and no query to answer.
    /// </summary>
    public async Task AskLinkWithRTTFAsync(CallbackQuery? callbackQuery, PlayerModel player, CancellationToken cancellationToken)
    {
        var translation = Translation();
        if (callbackQuery != null)
        {
            AddDeferred(_botClient.TryRemoveMessage(_logger, callbackQuery.Message, cancellationToken));
            AddDeferred(_botClient.SafeAnswerCallbackQuery(_logger, callbackQuery.Id, cancellationToken: cancellationToken));
        }

        var message = translation.Settings_profile_Ask_RTTF + translation.Dialog_cancel_advice;
        // The force reply opens a reply field on the client, so the user's next message comes back
        // as an answer to this prompt.
        var request = new ForceReplyMarkup
        {
            InputFieldPlaceholder = "https://rttf.ru/players/..."
        };

        var messageResponse = await _botClient.SafeRespondPersonalMessage(_logger, _database, player.TelegramUserId!.Value, message, cancellationToken, request);
        // The prompt's own id is stored so that the reply handler can delete the prompt, and the
        // dialog is keyed by the sent message's ids.
        var commandData = new RttfLinkCommandData { DialogRespondId = messageResponse.Id, InitiatorId = player.TelegramUserId.Value };
        await _dialog.UpdateAsync(messageResponse.GetTelegramIds(), messageResponse.Id, commandData, player.Id);
    }

    public async Task LinkWithRTTFAsync(Message message, PlayerModel player, RttfLinkCommandData model, CancellationToken cancellationToken)
    {
        var translation = Translation();
        await _botClient.SendChatAction(message.Chat, ChatAction.Typing, cancellationToken: cancellationToken);
        // Assumes the reply is a text message; a reply without text would pass null onward.
        var link = message.Text!;
        var ids = new TelegramIds(message.Chat.Id, model.DialogRespondId);
        // When the stored prompt id is null, the prompt is not deleted, but the user's reply is
        // always removed.
        if (model.DialogRespondId != null)
        {
            AddDeferred(_botClient.TryRemoveMessage(_logger, ids, cancellationToken));
        }

        AddDeferred(_botClient.TryRemoveMessage(_logger, message, cancellationToken));

        var (profile, error) = await _externalProfileProvider.TryLoadProfileAsync(link, cancellationToken);
        // Success needs both a profile and LoadProfileError.None; anything else goes to the error
        // branch.
        if (profile != null && error == LoadProfileError.None)
        {
            model.RttfLink = link;
            // The dialog is completed before the profile is saved; the repository returns the
            // updated player, which is then rendered.
            await _dialog.CompleteAsync(ids, message.Id, model, player.Id);
            player = await _rttfRepository.UpdateRttfProfileAsync(player.Id, profile.Id, profile.Name);
            await ShowPersonalSettingsAsync(message, player, cancellationToken);
        }
        else
        {
            // The dialog is completed on failure as well, so the re-ask below starts a fresh
            // dialog with a new prompt instead of reusing this one.
            await _dialog.CompleteAsync(ids, message.Id, model, player.Id);
            // Only IncorrectId echoes the user's input, HTML-encoded first. None with a null
            // profile, or any unlisted value, reaches the default arm and throws.
            var responseMessage = error switch
            {
                LoadProfileError.IncorrectUri => translation.Settings_profile_RTTF_Error_IncorrectUri,
                LoadProfileError.UnavailableUri => translation.Settings_profile_RTTF_Error_UnavailableUri,
                LoadProfileError.IncorrectId => string.Format(translation.Settings_profile_RTTF_Error_IncorrectId, System.Net.WebUtility.HtmlEncode(link)),
                LoadProfileError.ParsingError => translation.Settings_profile_RTTF_parsing_error + " " + translation.Contact_support,
                _ => throw new ArgumentOutOfRangeException(nameof(error), error, null)
            };
            await _botClient.RespondInChat(message, responseMessage, cancellationToken: cancellationToken);
            await AskLinkWithRTTFAsync(null, player, cancellationToken);
        }
    }

    /// <summary>
    /// CheckConfirmationAsync returns the player with a refreshed confirmation flag. When it is
    /// confirmed, the old message is removed and the settings are sent anew. Otherwise only an
    /// alert popup is shown (showAlert true), and the message stays as it is.
    /// </summary>
    public async Task CheckProfileConfirmationAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken)
    {
        var translation = Translation();
        await _botClient.SendChatAction(callbackQuery.Message.Chat, ChatAction.Typing, cancellationToken: cancellationToken);
        player = await _externalProfileProvider.CheckConfirmationAsync(player, cancellationToken);
        if (player.IsRttfProfileConfirmed)
        {
            AddDeferred(_botClient.TryRemoveMessage(_logger, callbackQuery.Message, cancellationToken));
            AddDeferred(_botClient.SafeAnswerCallbackQuery(_logger, callbackQuery.Id, cancellationToken: cancellationToken));
            await ShowPersonalSettingsAsync(callbackQuery.Message, player, cancellationToken);
        }
        else
        {
            await _botClient.SafeAnswerCallbackQuery(_logger, callbackQuery.Id, translation.Settings_profile_RTTF_not_confirmed_alert, true, cancellationToken: cancellationToken);
        }
    }

    public async Task SwitchUseRttfNameAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken)
    {
        // The parsed id is discarded; only the boolean after the player id is used, and malformed
        // data throws.
        if (!Helper.TryParseCallbackLink<bool>(callbackQuery.Data, USE_RTTF_NAME, out _, out var useRttfName))
        {
            throw new ArgumentException("Unable to parse callback data: " + callbackQuery.Data, nameof(callbackQuery));
        }

        AddDeferred(_botClient.SafeAnswerCallbackQuery(_logger, callbackQuery.Id, cancellationToken: cancellationToken));
        // The updated player is rendered again in place by editing the pressed message, so the
        // text and the toggle label both reflect the new choice.
        player = await _rttfRepository.UpdateRttfProfileAsync(player.Id, useRttfName: useRttfName);
        var translation = Translation();
        var profileText = GenerateProfileText(player, translation);
        var keyboard = GenerateProfileKeyboard(player, translation);
        await _botClient.SafeEditMessageText(
            _logger,
            callbackQuery.Message!.Chat,
            callbackQuery.Message.MessageId,
            profileText,
            ParseMode.Html,
            replyMarkup: keyboard,
            linkPreviewOptions: LinkPreviewOptions.Disabled,
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// For player id 42 and true this gives "UseRTTFName_42_True", since bool formats as True or
    /// False.
    /// </summary>
    private static string GetUseRttfNameLink(PlayerModel player, bool useRttfName) => $"{USE_RTTF_NAME}_{player.Id}_{useRttfName}";

    private static string GetCheckProfileLink(PlayerModel player) => $"{CHECK_PROFILE}_{player.Id}";

    private static string GetEditRttfLink(PlayerModel player) => $"{LINK_RTTF}_{player.Id}";

    private static string GetProfileLanguagesLink(PlayerModel player) => $"{SHOW_PROFILE_LANGUAGE}_{player.Id}";

    /// <summary>
    /// The language code is written by its enum name, which SelectProfileLanguageAsync parses back
    /// as LanguageCode.
    /// </summary>
    private static string GetSelectProfileLanguageLink(PlayerModel player, LanguageCode code) => $"{SELECT_PROFILE_LANGUAGE}_{player.Id}_{code}";

    public async Task ShowProfileLanguagesAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken)
    {
        // Labels use the player's own culture, not the current one, so the menu follows the saved
        // preference.
        var translation = Translation(player.GetCultureInfo());
        var languages = SupportedLanguages.GetNativeNames();
        // The capacity is one row per language plus one for the Back button.
        var buttons = new List<InlineKeyboardButton[]>(languages.Count + 1);
        foreach (var language in languages)
        {
            // The stored string is compared with the enum name, so the selected mark appears only
            // on an exact name match.
            var selected = player.LanguageCode == language.Key.ToString();
            var value = string.Format(translation.Settings_Language_button, selected ? translation.IconSelected : string.Empty, language.Value, language.Key);
            buttons.Add(
            [
                new InlineKeyboardButton(value)
                {
                    CallbackData = GetSelectProfileLanguageLink(player, language.Key)
                }
            ]);
        }

        buttons.Add(
        [
            new InlineKeyboardButton(translation.Settings_Action_Back_to_settings)
            {
                CallbackData = GetProfileSettingsLink(player)
            }
        ]);

        var message = translation.Settings_profile_Select_languages;
        AddDeferred(_botClient.SafeAnswerCallbackQuery(_logger, callbackQuery.Id, cancellationToken: cancellationToken));
        // Edits the callback's message using the player's Telegram id as the chat, which matches
        // only when the button sits in the player's personal chat.
        await _botClient.SafeEditMessageText(
            _logger,
            player.TelegramUserId,
            callbackQuery.Message!.Id,
            message,
            ParseMode.Html,
            replyMarkup: new InlineKeyboardMarkup(buttons),
            cancellationToken: cancellationToken);
    }

    public async Task SelectProfileLanguageAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken)
    {
        if (!Helper.TryParseCallbackLink<LanguageCode>(callbackQuery.Data, SELECT_PROFILE_LANGUAGE, out _, out var code))
        {
            throw new ArgumentException("Unable to parse callback data: " + callbackQuery.Data, nameof(callbackQuery));
        }

        // The updated player from the repository drives the redraw, so after the redraw below the
        // mark moves and the labels switch to the new language.
        player = await _playerRepository.SetPreferredLanguageAsync(player.Id, code.ToString(), cancellationToken);
        // CurrentCultureInfo is taken from the updated player so it matches the newly saved
        // language.
        CurrentCultureInfo = player.GetCultureInfo();
        await ShowProfileLanguagesAsync(callbackQuery, player, cancellationToken);
    }

    private static string GetProfileSettingsLink(PlayerModel player) => $"{SHOW_PROFILE_SETTINGS}_{player.Id}";

    /// <summary>
    /// Builds the same screen as ShowPersonalSettingsAsync but edits the pressed message in place;
    /// the language menu's Back button points here.
    /// </summary>
    public async Task ShowPersonalSettingsFromCallbackAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken)
    {
        var translation = player.GetTranslation();
        var text = GenerateProfileText(player, translation);
        var keyboard = GenerateProfileKeyboard(player, translation);

        AddDeferred(_botClient.SafeAnswerCallbackQuery(_logger, callbackQuery.Id, cancellationToken: cancellationToken));
        await _botClient.SafeEditMessageText(
            _logger,
            player.TelegramUserId,
            callbackQuery.Message!.Id,
            text,
            ParseMode.Html,
            replyMarkup: keyboard,
            linkPreviewOptions: LinkPreviewOptions.Disabled,
            cancellationToken: cancellationToken);
    }
}
