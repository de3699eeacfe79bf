using System.Globalization;
using System.Resources;

namespace ALDENO.Translations.Models;

/// <summary>
/// The bot's texts, looked up in the embedded resource <c>ALDENO.Translations.Models.TranslationBase</c>
/// for <see cref="CultureInfo"/>. A culture without its own resources falls back to the neutral
/// (English) texts. Texts with placeholders ({0}, {1}, ...) are format strings for string.Format.
/// </summary>
public class TranslationBase
{
    /// <summary>
    /// Resource manager over the embedded TranslationBase resources of this assembly.
    /// </summary>
    public static ResourceManager ResourceManager { get; } =
        new("ALDENO.Translations.Models.TranslationBase", typeof(TranslationBase).Assembly);

    /// <summary>
    /// Creates a translation for the current UI culture.
    /// </summary>
    public TranslationBase()
    {
    }

    /// <summary>
    /// Culture the texts are looked up for.
    /// </summary>
    public CultureInfo CultureInfo { get; set; } = CultureInfo.CurrentUICulture;

    /// <summary>
    /// Label of the button that confirms a game.
    /// </summary>
    public string ButtonConfirm => ResourceManager.GetString(nameof(ButtonConfirm), CultureInfo)!;

    /// <summary>
    /// Label of the button that confirms all games of a message.
    /// </summary>
    public string ButtonConfirmAll => ResourceManager.GetString(nameof(ButtonConfirmAll), CultureInfo)!;

    /// <summary>
    /// Label of the button that discards a game.
    /// </summary>
    public string ButtonDiscard => ResourceManager.GetString(nameof(ButtonDiscard), CultureInfo)!;

    /// <summary>
    /// Label of the button that discards games of a message.
    /// </summary>
    public string ButtonDiscardAll => ResourceManager.GetString(nameof(ButtonDiscardAll), CultureInfo)!;

    /// <summary>
    /// Label of a No button.
    /// </summary>
    public string ButtonNo => ResourceManager.GetString(nameof(ButtonNo), CultureInfo)!;

    /// <summary>
    /// Label of a Yes button.
    /// </summary>
    public string ButtonYes => ResourceManager.GetString(nameof(ButtonYes), CultureInfo)!;

    /// <summary>
    /// Shown when a command failed.
    /// </summary>
    public string Command_failed_retry => ResourceManager.GetString(nameof(Command_failed_retry), CultureInfo)!;

    /// <summary>
    /// Answer to a pressed confirmation button.
    /// </summary>
    public string Confirmation_accepted => ResourceManager.GetString(nameof(Confirmation_accepted), CultureInfo)!;

    /// <summary>
    /// Alert when a player confirms a game again.
    /// </summary>
    public string Confirmation_already_confirmed => ResourceManager.GetString(nameof(Confirmation_already_confirmed), CultureInfo)!;

    /// <summary>
    /// Shown when the time to confirm a game is over.
    /// </summary>
    public string Confirmation_expired => ResourceManager.GetString(nameof(Confirmation_expired), CultureInfo)!;

    /// <summary>
    /// Private message when a confirmation failed.
    /// </summary>
    public string Confirmation_Match_not_confirmed => ResourceManager.GetString(nameof(Confirmation_Match_not_confirmed), CultureInfo)!;

    /// <summary>
    /// Alert when the game of a pressed button is not found.
    /// </summary>
    public string Confirmation_Match_not_found => ResourceManager.GetString(nameof(Confirmation_Match_not_found), CultureInfo)!;

    /// <summary>
    /// Alert when no game of the message waits for the user's confirmation.
    /// </summary>
    public string Confirmation_No_unconfirmed_games => ResourceManager.GetString(nameof(Confirmation_No_unconfirmed_games), CultureInfo)!;

    /// <summary>
    /// Alert when somebody who didn't play presses a game's button.
    /// </summary>
    public string Confirmation_Wrong_user_to_confirm => ResourceManager.GetString(nameof(Confirmation_Wrong_user_to_confirm), CultureInfo)!;

    /// <summary>
    /// Advice to contact support, appended to error messages.
    /// </summary>
    public string Contact_support => ResourceManager.GetString(nameof(Contact_support), CultureInfo)!;

    /// <summary>
    /// Shown when a command takes longer than a few seconds.
    /// </summary>
    public string Delay_excuse => ResourceManager.GetString(nameof(Delay_excuse), CultureInfo)!;

    /// <summary>
    /// Appended to a question the bot waits an answer for; tells how to cancel.
    /// </summary>
    public string Dialog_cancel_advice => ResourceManager.GetString(nameof(Dialog_cancel_advice), CultureInfo)!;

    /// <summary>
    /// Alert for a user who presses a button of somebody else's dialog.
    /// </summary>
    public string Dialog_wrong_user => ResourceManager.GetString(nameof(Dialog_wrong_user), CultureInfo)!;

    /// <summary>
    /// Answer to a pressed discard or revert button.
    /// </summary>
    public string Discard_accepted => ResourceManager.GetString(nameof(Discard_accepted), CultureInfo)!;

    /// <summary>
    /// Alert when a game confirmed by both players is discarded.
    /// </summary>
    public string Discard_unavailable_for_already_confirmed_games => ResourceManager.GetString(nameof(Discard_unavailable_for_already_confirmed_games), CultureInfo)!;

    /// <summary>
    /// Asks the admin whether to force-confirm the games.
    /// </summary>
    public string ForceConfirm_ask_confirmation => ResourceManager.GetString(nameof(ForceConfirm_ask_confirmation), CultureInfo)!;

    /// <summary>
    /// Private message to a player whose game {0} confirmed on their behalf.
    /// </summary>
    public string ForceConfirm_game_was_forcibly_confirmed => ResourceManager.GetString(nameof(ForceConfirm_game_was_forcibly_confirmed), CultureInfo)!;

    /// <summary>
    /// Report that admin {0} force-confirmed the games.
    /// </summary>
    public string ForceConfirm_games_were_forcibly_confirmed => ResourceManager.GetString(nameof(ForceConfirm_games_were_forcibly_confirmed), CultureInfo)!;

    /// <summary>
    /// Shown when a game can't be force-confirmed: {0} is the game, {1} the players without a known Telegram account.
    /// </summary>
    public string ForceConfirm_No_telegram_Id => ResourceManager.GetString(nameof(ForceConfirm_No_telegram_Id), CultureInfo)!;

    /// <summary>
    /// Shown when /forceconfirm is not a reply to the bot's message with games.
    /// </summary>
    public string ForceConfirm_unable_to_recognize_game => ResourceManager.GetString(nameof(ForceConfirm_unable_to_recognize_game), CultureInfo)!;

    /// <summary>
    /// Explains the rating; {0} is the rating name.
    /// </summary>
    public string Help_about_Elo => ResourceManager.GetString(nameof(Help_about_Elo), CultureInfo)!;

    /// <summary>
    /// Explains the ideal game.
    /// </summary>
    public string Help_about_ideal_game => ResourceManager.GetString(nameof(Help_about_ideal_game), CultureInfo)!;

    /// <summary>
    /// Explains the qualification.
    /// </summary>
    public string Help_about_qualifying => ResourceManager.GetString(nameof(Help_about_qualifying), CultureInfo)!;

    /// <summary>
    /// Explains the rankings.
    /// </summary>
    public string Help_about_ranking => ResourceManager.GetString(nameof(Help_about_ranking), CultureInfo)!;

    /// <summary>
    /// Appended to help texts in a private chat.
    /// </summary>
    public string Help_additional => ResourceManager.GetString(nameof(Help_additional), CultureInfo)!;

    /// <summary>
    /// Help when Telegram doesn't show the bot's commands.
    /// </summary>
    public string Help_bug_don_t_show_commands_list => ResourceManager.GetString(nameof(Help_bug_don_t_show_commands_list), CultureInfo)!;

    /// <summary>
    /// Tells how to change the language.
    /// </summary>
    public string Help_change_language => ResourceManager.GetString(nameof(Help_change_language), CultureInfo)!;

    /// <summary>
    /// The list of commands.
    /// </summary>
    public string Help_commands_contents => ResourceManager.GetString(nameof(Help_commands_contents), CultureInfo)!;

    /// <summary>
    /// How to record a game.
    /// </summary>
    public string Help_create_game => ResourceManager.GetString(nameof(Help_create_game), CultureInfo)!;

    /// <summary>
    /// Name of the embedded picture that shows ratings in member tags.
    /// </summary>
    public string Help_CustomTitles_screen => ResourceManager.GetString(nameof(Help_CustomTitles_screen), CultureInfo)!;

    /// <summary>
    /// Caption of the picture with ratings in member tags.
    /// </summary>
    public string Help_CustomTitles_screen_caption => ResourceManager.GetString(nameof(Help_CustomTitles_screen_caption), CultureInfo)!;

    /// <summary>
    /// Answers to frequently asked questions; {0} is the rating name.
    /// </summary>
    public string Help_FAQ_contents => ResourceManager.GetString(nameof(Help_FAQ_contents), CultureInfo)!;

    /// <summary>
    /// Help on importing tournaments.
    /// </summary>
    public string Help_Import => ResourceManager.GetString(nameof(Help_Import), CultureInfo)!;

    /// <summary>
    /// Tells group members that more help is in the private chat.
    /// </summary>
    public string Help_more_in_private => ResourceManager.GetString(nameof(Help_more_in_private), CultureInfo)!;

    /// <summary>
    /// Points to the commands with more information.
    /// </summary>
    public string Help_more_info => ResourceManager.GetString(nameof(Help_more_info), CultureInfo)!;

    /// <summary>
    /// Help on getting started and the /new command.
    /// </summary>
    public string Help_New => ResourceManager.GetString(nameof(Help_New), CultureInfo)!;

    /// <summary>
    /// Explains that games are not recorded in a private chat.
    /// </summary>
    public string Help_no_PM_registration => ResourceManager.GetString(nameof(Help_no_PM_registration), CultureInfo)!;

    /// <summary>
    /// Explains the admin rights the bot needs.
    /// </summary>
    public string Help_permissions => ResourceManager.GetString(nameof(Help_permissions), CultureInfo)!;

    /// <summary>
    /// Name of the embedded picture that shows the bot's admin rights.
    /// </summary>
    public string Help_permissions_screen => ResourceManager.GetString(nameof(Help_permissions_screen), CultureInfo)!;

    /// <summary>
    /// Caption of the picture with the bot's admin rights.
    /// </summary>
    public string Help_permissions_screen_caption => ResourceManager.GetString(nameof(Help_permissions_screen_caption), CultureInfo)!;

    /// <summary>
    /// Help on the /revert command.
    /// </summary>
    public string Help_Revert => ResourceManager.GetString(nameof(Help_Revert), CultureInfo)!;

    /// <summary>
    /// Explains the skill levels.
    /// </summary>
    public string Help_skills => ResourceManager.GetString(nameof(Help_skills), CultureInfo)!;

    /// <summary>
    /// Welcome text; {0} is the bot's full name.
    /// </summary>
    public string Help_start => ResourceManager.GetString(nameof(Help_start), CultureInfo)!;

    /// <summary>
    /// Help on the /top command.
    /// </summary>
    public string Help_Top => ResourceManager.GetString(nameof(Help_Top), CultureInfo)!;

    /// <summary>
    /// Reply to a private message that isn't a command.
    /// </summary>
    public string Help_unknown_message_in_PM => ResourceManager.GetString(nameof(Help_unknown_message_in_PM), CultureInfo)!;

    /// <summary>
    /// Help on the /whois command.
    /// </summary>
    public string Help_Whois => ResourceManager.GetString(nameof(Help_Whois), CultureInfo)!;

    /// <summary>
    /// Explains why a win can lower the rating.
    /// </summary>
    public string Help_win_decreases_rating => ResourceManager.GetString(nameof(Help_win_decreases_rating), CultureInfo)!;

    /// <summary>
    /// Mark put before the selected item of a list of buttons.
    /// </summary>
    public string IconSelected => ResourceManager.GetString(nameof(IconSelected), CultureInfo)!;

    /// <summary>
    /// Explains external players of an imported tournament.
    /// </summary>
    public string Import_External_players_hint => ResourceManager.GetString(nameof(Import_External_players_hint), CultureInfo)!;

    /// <summary>
    /// Private message about a player's imported games: {0} tournament name, {1} its link, {2} the chat post, {3} the games.
    /// </summary>
    public string Import_new_game_PM_notification => ResourceManager.GetString(nameof(Import_new_game_PM_notification), CultureInfo)!;

    /// <summary>
    /// Shown when the answer is not a tournament link: {0} the user, {1} the text sent.
    /// </summary>
    public string Import_Not_link => ResourceManager.GetString(nameof(Import_Not_link), CultureInfo)!;

    /// <summary>
    /// Shown when an import is started in a private chat.
    /// </summary>
    public string Import_Private_not_allowed => ResourceManager.GetString(nameof(Import_Private_not_allowed), CultureInfo)!;

    /// <summary>
    /// Asks user {0} for the tournament link.
    /// </summary>
    public string Import_Tournament_Ask_link => ResourceManager.GetString(nameof(Import_Tournament_Ask_link), CultureInfo)!;

    /// <summary>
    /// Shown when a finished tournament is imported again: {0} user, {1} the link sent, {2} the earlier post.
    /// </summary>
    public string Import_Tournament_exists => ResourceManager.GetString(nameof(Import_Tournament_exists), CultureInfo)!;

    /// <summary>
    /// Shown when an unfinished tournament is imported again: {0} user, {1} the earlier post.
    /// </summary>
    public string Import_Tournament_exists_not_finished => ResourceManager.GetString(nameof(Import_Tournament_exists_not_finished), CultureInfo)!;

    /// <summary>
    /// Shown when a tournament is too old to import: {0} user, {1} name, {2} link, {3} the days a tournament can be imported in.
    /// </summary>
    public string Import_Tournament_expired => ResourceManager.GetString(nameof(Import_Tournament_expired), CultureInfo)!;

    /// <summary>
    /// Post about an imported tournament: {0} name, {1} link, {2} games, {3} imported games, {4} players, {5} imported players, {6} who imported it.
    /// </summary>
    public string Import_Tournament_header => ResourceManager.GetString(nameof(Import_Tournament_header), CultureInfo)!;

    /// <summary>
    /// Shown when no game of a tournament could be imported.
    /// </summary>
    public string Import_Tournament_no_imported_games => ResourceManager.GetString(nameof(Import_Tournament_no_imported_games), CultureInfo)!;

    /// <summary>
    /// Post about an import of a tournament not finished yet, whose games follow once it is: {0} user, {1} name, {2} link.
    /// </summary>
    public string Import_Tournament_not_finished => ResourceManager.GetString(nameof(Import_Tournament_not_finished), CultureInfo)!;

    /// <summary>
    /// Name of the Arabic language.
    /// </summary>
    public string Language_Ar => ResourceManager.GetString(nameof(Language_Ar), CultureInfo)!;

    /// <summary>
    /// Name of the English language.
    /// </summary>
    public string Language_En => ResourceManager.GetString(nameof(Language_En), CultureInfo)!;

    /// <summary>
    /// Name of the Georgian language.
    /// </summary>
    public string Language_Ka => ResourceManager.GetString(nameof(Language_Ka), CultureInfo)!;

    /// <summary>
    /// Name of the Polish language.
    /// </summary>
    public string Language_Pl => ResourceManager.GetString(nameof(Language_Pl), CultureInfo)!;

    /// <summary>
    /// Name of the Russian language.
    /// </summary>
    public string Language_Ru => ResourceManager.GetString(nameof(Language_Ru), CultureInfo)!;

    /// <summary>
    /// Header of the message about a confirmed game.
    /// </summary>
    public string New_confirmed_game_Header => ResourceManager.GetString(nameof(New_confirmed_game_Header), CultureInfo)!;

    /// <summary>
    /// A confirmed game: {0} and {1} are the players, {2}:{3} the score, {4} and {5} the players' ratings with their changes.
    /// </summary>
    public string New_confirmed_game_Template => ResourceManager.GetString(nameof(New_confirmed_game_Template), CultureInfo)!;

    /// <summary>
    /// Header of a message with several games once none of them waits for confirmation.
    /// </summary>
    public string New_confirmed_games_Header => ResourceManager.GetString(nameof(New_confirmed_games_Header), CultureInfo)!;

    /// <summary>
    /// One line of a confirmed game in a list: {0} and {1} are the players, {2}:{3} the score, {4} and {5} the rating changes.
    /// </summary>
    public string New_confirmed_games_Template => ResourceManager.GetString(nameof(New_confirmed_games_Template), CultureInfo)!;

    /// <summary>
    /// A discarded game: {0} and {1} are the players, {2}:{3} the score.
    /// </summary>
    public string New_discarded_game_Template => ResourceManager.GetString(nameof(New_discarded_game_Template), CultureInfo)!;

    /// <summary>
    /// Header of the message about a discarded or expired game.
    /// </summary>
    public string New_discarded_match => ResourceManager.GetString(nameof(New_discarded_match), CultureInfo)!;

    /// <summary>
    /// A game whose confirmation time is over: {0} and {1} are the players, {2}:{3} the score.
    /// </summary>
    public string New_expired_game_Template => ResourceManager.GetString(nameof(New_expired_game_Template), CultureInfo)!;

    /// <summary>
    /// Asks the players listed in {0} to confirm the result.
    /// </summary>
    public string New_game_Confirm_request => ResourceManager.GetString(nameof(New_game_Confirm_request), CultureInfo)!;

    /// <summary>
    /// Shown to a player who has confirmed while the opponent has not.
    /// </summary>
    public string New_game_Discard_request => ResourceManager.GetString(nameof(New_game_Discard_request), CultureInfo)!;

    /// <summary>
    /// Note under a game that changed no rating; {0} is the bot's username.
    /// </summary>
    public string New_ideal_game_note => ResourceManager.GetString(nameof(New_ideal_game_note), CultureInfo)!;

    /// <summary>
    /// Note under a confirmed qualifying game; {0} is the bot's username.
    /// </summary>
    public string New_qualification_note => ResourceManager.GetString(nameof(New_qualification_note), CultureInfo)!;

    /// <summary>
    /// Mark of a qualifying game in a list line; {0} is the bot's username.
    /// </summary>
    public string New_short_qualification_note => ResourceManager.GetString(nameof(New_short_qualification_note), CultureInfo)!;

    /// <summary>
    /// Header of the message about a new game waiting for confirmation.
    /// </summary>
    public string New_unconfirmed_game_Header => ResourceManager.GetString(nameof(New_unconfirmed_game_Header), CultureInfo)!;

    /// <summary>
    /// A game waiting for confirmation: {0} and {1} are the players, {2}:{3} the score (callers may pass the rating name as a fifth argument, which is not shown).
    /// </summary>
    public string New_unconfirmed_game_Template => ResourceManager.GetString(nameof(New_unconfirmed_game_Template), CultureInfo)!;

    /// <summary>
    /// Header of a message with several games waiting for confirmation.
    /// </summary>
    public string New_unconfirmed_games_Header => ResourceManager.GetString(nameof(New_unconfirmed_games_Header), CultureInfo)!;

    /// <summary>
    /// One line of a game waiting for confirmation: {0} and {1} are the players, {2}:{3} the score.
    /// </summary>
    public string New_unconfirmed_games_Template => ResourceManager.GetString(nameof(New_unconfirmed_games_Template), CultureInfo)!;

    /// <summary>
    /// A line break used between parts of game messages.
    /// </summary>
    public string NewLine => ResourceManager.GetString(nameof(NewLine), CultureInfo)!;

    /// <summary>
    /// Shown when the user lacks the rights for a command.
    /// </summary>
    public string Not_allowed_user => ResourceManager.GetString(nameof(Not_allowed_user), CultureInfo)!;

    /// <summary>
    /// Shown when a group-only command is sent in a private chat.
    /// </summary>
    public string Not_PM_command => ResourceManager.GetString(nameof(Not_PM_command), CultureInfo)!;

    /// <summary>
    /// Private message to a player whose opponent {0} has confirmed their game.
    /// </summary>
    public string Player_confirmed_match => ResourceManager.GetString(nameof(Player_confirmed_match), CultureInfo)!;

    /// <summary>
    /// Text of the push about a confirmed game.
    /// </summary>
    public string Push_GameConfirmed_Text => ResourceManager.GetString(nameof(Push_GameConfirmed_Text), CultureInfo)!;

    /// <summary>
    /// Title of the push about a confirmed game.
    /// </summary>
    public string Push_GameConfirmed_Title => ResourceManager.GetString(nameof(Push_GameConfirmed_Title), CultureInfo)!;

    /// <summary>
    /// Text of the push about a discarded game.
    /// </summary>
    public string Push_GameDiscarded_text => ResourceManager.GetString(nameof(Push_GameDiscarded_text), CultureInfo)!;

    /// <summary>
    /// Title of the push about a discarded game.
    /// </summary>
    public string Push_GameDiscarded_title => ResourceManager.GetString(nameof(Push_GameDiscarded_title), CultureInfo)!;

    /// <summary>
    /// Text of the push about a reverted game: {0} and {1} are the players, {2}:{3} the score, {4} the rating change.
    /// </summary>
    public string Push_GameReverted_Text => ResourceManager.GetString(nameof(Push_GameReverted_Text), CultureInfo)!;

    /// <summary>
    /// Title of the push about a reverted game.
    /// </summary>
    public string Push_GameReverted_Title => ResourceManager.GetString(nameof(Push_GameReverted_Title), CultureInfo)!;

    /// <summary>
    /// Text of the push about a completed qualification.
    /// </summary>
    public string Push_QualificationPassed_Text => ResourceManager.GetString(nameof(Push_QualificationPassed_Text), CultureInfo)!;

    /// <summary>
    /// Title of the push about a completed qualification.
    /// </summary>
    public string Push_QualificationPassed_Title => ResourceManager.GetString(nameof(Push_QualificationPassed_Title), CultureInfo)!;

    /// <summary>
    /// Congratulation for {0} on completing the qualification; {1} is the rating.
    /// </summary>
    public string Qualification_congrats => ResourceManager.GetString(nameof(Qualification_congrats), CultureInfo)!;

    /// <summary>
    /// Shown when the message has no games that can be reverted.
    /// </summary>
    public string Revert_no_games_to_revert => ResourceManager.GetString(nameof(Revert_no_games_to_revert), CultureInfo)!;

    /// <summary>
    /// Header of the report about reverted games; {0} is the user who reverted them.
    /// </summary>
    public string Revert_OK_Header => ResourceManager.GetString(nameof(Revert_OK_Header), CultureInfo)!;

    /// <summary>
    /// One line of the revert report: {0} is the player, {1} the rating change.
    /// </summary>
    public string Revert_OK_Template => ResourceManager.GetString(nameof(Revert_OK_Template), CultureInfo)!;

    /// <summary>
    /// Private message about a reverted game: {0} and {1} are the players, {2}:{3} the score, {4} the rating change.
    /// </summary>
    public string Revert_PM_results_discarded => ResourceManager.GetString(nameof(Revert_PM_results_discarded), CultureInfo)!;

    /// <summary>
    /// Shown when the time to revert is over; {0} is the number of days.
    /// </summary>
    public string Revert_timeout => ResourceManager.GetString(nameof(Revert_timeout), CultureInfo)!;

    /// <summary>
    /// Replaces the post of a reverted tournament: {0} is the importer, {1} the tournament name, {2} the user who reverted it, {3} the tournament link.
    /// </summary>
    public string Revert_tournament_reverted_header => ResourceManager.GetString(nameof(Revert_tournament_reverted_header), CultureInfo)!;

    /// <summary>
    /// Shown when /revert is not a reply to the bot's message with games.
    /// </summary>
    public string Revert_unable_to_recognize_game => ResourceManager.GetString(nameof(Revert_unable_to_recognize_game), CultureInfo)!;

    /// <summary>
    /// Label of the button that continues the search.
    /// </summary>
    public string Search_Button_Continue_search => ResourceManager.GetString(nameof(Search_Button_Continue_search), CultureInfo)!;

    /// <summary>
    /// Explains the inline player search; {0} is the label of the search button.
    /// </summary>
    public string Search_explanation => ResourceManager.GetString(nameof(Search_explanation), CultureInfo)!;

    /// <summary>
    /// Label of the button back to the settings.
    /// </summary>
    public string Settings_Action_Back_to_settings => ResourceManager.GetString(nameof(Settings_Action_Back_to_settings), CultureInfo)!;

    /// <summary>
    /// Label of a language button: {0} the selection mark or nothing, {1} the language name, {2} its code.
    /// </summary>
    public string Settings_Language_button => ResourceManager.GetString(nameof(Settings_Language_button), CultureInfo)!;

    /// <summary>
    /// The settings message: {0} is the player, {1} the RTTF profile part.
    /// </summary>
    public string Settings_profile => ResourceManager.GetString(nameof(Settings_profile), CultureInfo)!;

    /// <summary>
    /// Asks for the link to the RTTF profile.
    /// </summary>
    public string Settings_profile_Ask_RTTF => ResourceManager.GetString(nameof(Settings_profile_Ask_RTTF), CultureInfo)!;

    /// <summary>
    /// Label of the button that checks the RTTF profile confirmation.
    /// </summary>
    public string Settings_profile_button_Confirm_RTTF => ResourceManager.GetString(nameof(Settings_profile_button_Confirm_RTTF), CultureInfo)!;

    /// <summary>
    /// Label of the button that opens the language choice.
    /// </summary>
    public string Settings_profile_button_Language => ResourceManager.GetString(nameof(Settings_profile_button_Language), CultureInfo)!;

    /// <summary>
    /// Label of the button that links another RTTF profile.
    /// </summary>
    public string Settings_profile_button_Link_new_RTTF => ResourceManager.GetString(nameof(Settings_profile_button_Link_new_RTTF), CultureInfo)!;

    /// <summary>
    /// Label of the button that links an RTTF profile.
    /// </summary>
    public string Settings_profile_button_Link_RTTF => ResourceManager.GetString(nameof(Settings_profile_button_Link_RTTF), CultureInfo)!;

    /// <summary>
    /// Label of the button that switches to the RTTF name.
    /// </summary>
    public string Settings_profile_button_Use_RTTF_name => ResourceManager.GetString(nameof(Settings_profile_button_Use_RTTF_name), CultureInfo)!;

    /// <summary>
    /// Label of the button that switches to the Telegram name.
    /// </summary>
    public string Settings_profile_button_Use_Telegram_name => ResourceManager.GetString(nameof(Settings_profile_button_Use_Telegram_name), CultureInfo)!;

    /// <summary>
    /// RTTF profile part when no profile is linked.
    /// </summary>
    public string Settings_profile_No_RTTF => ResourceManager.GetString(nameof(Settings_profile_No_RTTF), CultureInfo)!;

    /// <summary>
    /// Shown when no profile is found at link {0}.
    /// </summary>
    public string Settings_profile_RTTF_Error_IncorrectId => ResourceManager.GetString(nameof(Settings_profile_RTTF_Error_IncorrectId), CultureInfo)!;

    /// <summary>
    /// Shown when the text is not a link to an RTTF profile.
    /// </summary>
    public string Settings_profile_RTTF_Error_IncorrectUri => ResourceManager.GetString(nameof(Settings_profile_RTTF_Error_IncorrectUri), CultureInfo)!;

    /// <summary>
    /// Shown when RTTF can't be reached.
    /// </summary>
    public string Settings_profile_RTTF_Error_UnavailableUri => ResourceManager.GetString(nameof(Settings_profile_RTTF_Error_UnavailableUri), CultureInfo)!;

    /// <summary>
    /// RTTF profile part of an unconfirmed profile: {0} the profile link, {1} the Telegram user id.
    /// </summary>
    public string Settings_profile_RTTF_not_confirmed => ResourceManager.GetString(nameof(Settings_profile_RTTF_not_confirmed), CultureInfo)!;

    /// <summary>
    /// Alert when the RTTF profile is still not confirmed.
    /// </summary>
    public string Settings_profile_RTTF_not_confirmed_alert => ResourceManager.GetString(nameof(Settings_profile_RTTF_not_confirmed_alert), CultureInfo)!;

    /// <summary>
    /// Shown when the RTTF profile page can't be read.
    /// </summary>
    public string Settings_profile_RTTF_parsing_error => ResourceManager.GetString(nameof(Settings_profile_RTTF_parsing_error), CultureInfo)!;

    /// <summary>
    /// Hint after a confirmed RTTF profile.
    /// </summary>
    public string Settings_profile_RTTF_switch_name_hint => ResourceManager.GetString(nameof(Settings_profile_RTTF_switch_name_hint), CultureInfo)!;

    /// <summary>
    /// Header of the language choice.
    /// </summary>
    public string Settings_profile_Select_languages => ResourceManager.GetString(nameof(Settings_profile_Select_languages), CultureInfo)!;

    /// <summary>
    /// Recommendation to link an RTTF profile, sent after the welcome.
    /// </summary>
    public string Settings_RTTF_link_recommendation => ResourceManager.GetString(nameof(Settings_RTTF_link_recommendation), CultureInfo)!;

    /// <summary>
    /// Telegram username {0} shown after a name that other players share.
    /// </summary>
    public string Top_alternative_username => ResourceManager.GetString(nameof(Top_alternative_username), CultureInfo)!;

    /// <summary>
    /// Label of the button that registers for a tournament.
    /// </summary>
    public string Tournament_Announcement_Button_Register => ResourceManager.GetString(nameof(Tournament_Announcement_Button_Register), CultureInfo)!;

    /// <summary>
    /// Line above the announcement of a cancelled tournament; {0} is the tournament name.
    /// </summary>
    public string Tournament_Announcement_Cancelled => ResourceManager.GetString(nameof(Tournament_Announcement_Cancelled), CultureInfo)!;

    /// <summary>
    /// Note of an announcement while registration is open.
    /// </summary>
    public string Tournament_Announcement_Format_Note => ResourceManager.GetString(nameof(Tournament_Announcement_Format_Note), CultureInfo)!;

    /// <summary>
    /// Header of a tournament announcement; {0} is the tournament name.
    /// </summary>
    public string Tournament_Announcement_Header => ResourceManager.GetString(nameof(Tournament_Announcement_Header), CultureInfo)!;

    /// <summary>
    /// Link to the tournament page; {0} is its address.
    /// </summary>
    public string Tournament_Announcement_Link => ResourceManager.GetString(nameof(Tournament_Announcement_Link), CultureInfo)!;

    /// <summary>
    /// Participants line of an announcement; {0} is the count, or count/maximum.
    /// </summary>
    public string Tournament_Announcement_Participants => ResourceManager.GetString(nameof(Tournament_Announcement_Participants), CultureInfo)!;

    /// <summary>
    /// Header of the announcement of a started tournament; {0} is the tournament name.
    /// </summary>
    public string Tournament_Announcement_Started => ResourceManager.GetString(nameof(Tournament_Announcement_Started), CultureInfo)!;

    /// <summary>
    /// Games line of the report of a finished tournament; {0} is the count.
    /// </summary>
    public string Tournament_Completed_Games => ResourceManager.GetString(nameof(Tournament_Completed_Games), CultureInfo)!;

    /// <summary>
    /// Header of the report of a finished tournament; {0} is the tournament link.
    /// </summary>
    public string Tournament_Completed_Header => ResourceManager.GetString(nameof(Tournament_Completed_Header), CultureInfo)!;

    /// <summary>
    /// Private summary of a finished tournament: {0} name, {1} page address, {2} the player's place, {3} the player's games.
    /// </summary>
    public string Tournament_Completed_PM => ResourceManager.GetString(nameof(Tournament_Completed_PM), CultureInfo)!;

    /// <summary>
    /// Header of the top places of a finished tournament.
    /// </summary>
    public string Tournament_Completed_Standings => ResourceManager.GetString(nameof(Tournament_Completed_Standings), CultureInfo)!;

    /// <summary>
    /// Label of the entry fee.
    /// </summary>
    public string Tournament_Info_Fee => ResourceManager.GetString(nameof(Tournament_Info_Fee), CultureInfo)!;

    /// <summary>
    /// Label of the tournament venue.
    /// </summary>
    public string Tournament_Info_Place => ResourceManager.GetString(nameof(Tournament_Info_Place), CultureInfo)!;

    /// <summary>
    /// Label of the tournament start time.
    /// </summary>
    public string Tournament_Info_Start => ResourceManager.GetString(nameof(Tournament_Info_Start), CultureInfo)!;

    /// <summary>
    /// Label of the tournament format.
    /// </summary>
    public string Tournament_Info_Type => ResourceManager.GetString(nameof(Tournament_Info_Type), CultureInfo)!;

    /// <summary>
    /// Name of the knockout format with long consolation.
    /// </summary>
    public string Tournament_Type_ConsolationLong => ResourceManager.GetString(nameof(Tournament_Type_ConsolationLong), CultureInfo)!;

    /// <summary>
    /// Name of the knockout format with mixed consolation.
    /// </summary>
    public string Tournament_Type_ConsolationMixed => ResourceManager.GetString(nameof(Tournament_Type_ConsolationMixed), CultureInfo)!;

    /// <summary>
    /// Name of the knockout format with short consolation.
    /// </summary>
    public string Tournament_Type_ConsolationShort => ResourceManager.GetString(nameof(Tournament_Type_ConsolationShort), CultureInfo)!;

    /// <summary>
    /// Name of the double round-robin format.
    /// </summary>
    public string Tournament_Type_DoubleRoundRobin => ResourceManager.GetString(nameof(Tournament_Type_DoubleRoundRobin), CultureInfo)!;

    /// <summary>
    /// Name of the league format.
    /// </summary>
    public string Tournament_Type_League => ResourceManager.GetString(nameof(Tournament_Type_League), CultureInfo)!;

    /// <summary>
    /// Name of the groups-and-playoff format.
    /// </summary>
    public string Tournament_Type_Mixed => ResourceManager.GetString(nameof(Tournament_Type_Mixed), CultureInfo)!;

    /// <summary>
    /// Name of the round-robin format.
    /// </summary>
    public string Tournament_Type_RoundRobin => ResourceManager.GetString(nameof(Tournament_Type_RoundRobin), CultureInfo)!;

    /// <summary>
    /// Name of the single-elimination format.
    /// </summary>
    public string Tournament_Type_SingleElimination => ResourceManager.GetString(nameof(Tournament_Type_SingleElimination), CultureInfo)!;

    /// <summary>
    /// Note under a game played with the weak hand.
    /// </summary>
    public string Weak_hand_Note => ResourceManager.GetString(nameof(Weak_hand_Note), CultureInfo)!;

    /// <summary>
    /// Private message to a player whose opponent {0} discarded a game the player had confirmed.
    /// </summary>
    public string Your_opponent_trying_to_discard_a_match_results => ResourceManager.GetString(nameof(Your_opponent_trying_to_discard_a_match_results), CultureInfo)!;

    /// <summary>Prompt over the list of games to select; {0} is the player's link.</summary>
    public string Discarder_select_prompt => ResourceManager.GetString(nameof(Discarder_select_prompt), CultureInfo)!;

    /// <summary>Prompt to revert an imported tournament; {0} is the player's link, {1} the tournament name.</summary>
    public string Discarder_tournament_prompt => ResourceManager.GetString(nameof(Discarder_tournament_prompt), CultureInfo)!;

    /// <summary>Button that applies the selection.</summary>
    public string Discarder_button_done => ResourceManager.GetString(nameof(Discarder_button_done), CultureInfo)!;

    /// <summary>Button that applies to every game of the message.</summary>
    public string Discarder_button_all => ResourceManager.GetString(nameof(Discarder_button_all), CultureInfo)!;

    /// <summary>Button that applies to the whole imported tournament {0}.</summary>
    public string Discarder_button_tournament => ResourceManager.GetString(nameof(Discarder_button_tournament), CultureInfo)!;

    /// <summary>Asks the sender {0} for the score of the game against {1}.</summary>
    public string New_game_ask_score => ResourceManager.GetString(nameof(New_game_ask_score), CultureInfo)!;

    /// <summary>A result names the sender {0} as the opponent.</summary>
    public string New_game_error_same_player => ResourceManager.GetString(nameof(New_game_error_same_player), CultureInfo)!;

    /// <summary>A score {0}:{1} outside the allowed range up to {2}.</summary>
    public string New_game_error_score => ResourceManager.GetString(nameof(New_game_error_score), CultureInfo)!;

    /// <summary>The daily limit stops the game between {0} and {1}.</summary>
    public string New_game_error_daily_limit => ResourceManager.GetString(nameof(New_game_error_daily_limit), CultureInfo)!;

    /// <summary>Lines {0} of a message that could not be read as results.</summary>
    public string New_game_failed_lines => ResourceManager.GetString(nameof(New_game_failed_lines), CultureInfo)!;

    /// <summary>How to switch the sender's hand type; {0} lists the switch words.</summary>
    public string New_game_change_rating_type_instruction => ResourceManager.GetString(nameof(New_game_change_rating_type_instruction), CultureInfo)!;

    /// <summary>Warning to an inactive player {0}: days {1} without a game, points {2} after a reduction.</summary>
    public string Inactive_warning => ResourceManager.GetString(nameof(Inactive_warning), CultureInfo)!;

    /// <summary>Tells an inactive player {0} that after {1} days the qualification points were reduced to {2}.</summary>
    public string Inactive_demoted => ResourceManager.GetString(nameof(Inactive_demoted), CultureInfo)!;

    /// <summary>A private message {1} from the player {0}.</summary>
    public string Notification_private_message => ResourceManager.GetString(nameof(Notification_private_message), CultureInfo)!;

    /// <summary>Invitation to the tournament {0}.</summary>
    public string Notification_tournament_invited => ResourceManager.GetString(nameof(Notification_tournament_invited), CultureInfo)!;

    /// <summary>Registration for the tournament {0}.</summary>
    public string Notification_tournament_registered => ResourceManager.GetString(nameof(Notification_tournament_registered), CultureInfo)!;

    /// <summary>A called match of the tournament {0} at table {1} against {2}.</summary>
    public string Notification_match_called => ResourceManager.GetString(nameof(Notification_match_called), CultureInfo)!;

    /// <summary>Sent with the removal of the bot's keyboard.</summary>
    public string Keyboard_removed => ResourceManager.GetString(nameof(Keyboard_removed), CultureInfo)!;

    /// <summary>Tells that the command list was set for the user.</summary>
    public string Commands_refreshed => ResourceManager.GetString(nameof(Commands_refreshed), CultureInfo)!;

    /// <summary>The player's current dialog was cancelled.</summary>
    public string Dialog_cancelled => ResourceManager.GetString(nameof(Dialog_cancelled), CultureInfo)!;

    /// <summary>The player has no open dialog.</summary>
    public string Dialog_nothing_to_cancel => ResourceManager.GetString(nameof(Dialog_nothing_to_cancel), CultureInfo)!;

    /// <summary>Recalculation finished over {0} games.</summary>
    public string Recalculate_done => ResourceManager.GetString(nameof(Recalculate_done), CultureInfo)!;

    /// <summary>System figures: players {0}, chats {1}, games {2}, confirmed {3}, database state {4}, version {5}.</summary>
    public string Status_report => ResourceManager.GetString(nameof(Status_report), CultureInfo)!;

    /// <summary>Results of the integrity test: database {0}, Bot API {1}.</summary>
    public string Test_report => ResourceManager.GetString(nameof(Test_report), CultureInfo)!;

    /// <summary>Imported rating: player {0}, hand {1}, rating {2}, games {3}.</summary>
    public string Rating_imported => ResourceManager.GetString(nameof(Rating_imported), CultureInfo)!;

    /// <summary>The rating import failed.</summary>
    public string Rating_import_failed => ResourceManager.GetString(nameof(Rating_import_failed), CultureInfo)!;

    /// <summary>Member tags set for {0} players of the chat.</summary>
    public string Tags_migrated => ResourceManager.GetString(nameof(Tags_migrated), CultureInfo)!;

    // Tournaments in the chat: commands, buttons and their answers.

    /// <summary>Tournament commands run in a group.</summary>
    public string Tournament_Group_only => ResourceManager.GetString(nameof(Tournament_Group_only), CultureInfo)!;

    /// <summary>Asks player {0} for the name of the new tournament.</summary>
    public string Tournament_Create_Ask_name => ResourceManager.GetString(nameof(Tournament_Create_Ask_name), CultureInfo)!;

    /// <summary>Asks player {0} when the tournament {1} starts.</summary>
    public string Tournament_Create_Ask_start => ResourceManager.GetString(nameof(Tournament_Create_Ask_start), CultureInfo)!;

    /// <summary>Answer to the register button: registered for the tournament {0}.</summary>
    public string Tournament_Registered => ResourceManager.GetString(nameof(Tournament_Registered), CultureInfo)!;

    /// <summary>Asks player {0} which tournament to start; {1} lists them, one a line.</summary>
    public string Tournament_Start_Ask_tournament => ResourceManager.GetString(nameof(Tournament_Start_Ask_tournament), CultureInfo)!;

    /// <summary>Asks player {0} on how many tables the tournament {1} is played.</summary>
    public string Tournament_Start_Ask_tables => ResourceManager.GetString(nameof(Tournament_Start_Ask_tables), CultureInfo)!;

    /// <summary>Schedule of a started tournament: {0} name, {1} number of matches, {2} tables, {3} the matches, one a line.</summary>
    public string Tournament_Started_Schedule => ResourceManager.GetString(nameof(Tournament_Started_Schedule), CultureInfo)!;

    /// <summary>Asks player {0} for the score of the match against {1}.</summary>
    public string Tournament_Score_Ask => ResourceManager.GetString(nameof(Tournament_Score_Ask), CultureInfo)!;

    /// <summary>Player {0} has no tournament match to score.</summary>
    public string Tournament_Score_No_match => ResourceManager.GetString(nameof(Tournament_Score_No_match), CultureInfo)!;

    /// <summary>A submitted score: {0} the match with its score, {1} the opponent who is to confirm it.</summary>
    public string Tournament_Score_Submitted => ResourceManager.GetString(nameof(Tournament_Score_Submitted), CultureInfo)!;

    /// <summary>A score entered by the organizer, final at once; {0} the match with its score.</summary>
    public string Tournament_Score_Recorded => ResourceManager.GetString(nameof(Tournament_Score_Recorded), CultureInfo)!;

    /// <summary>A confirmed score; {0} the match with its score.</summary>
    public string Tournament_Score_Confirmed => ResourceManager.GetString(nameof(Tournament_Score_Confirmed), CultureInfo)!;

    /// <summary>Label of the button that confirms a submitted tournament score.</summary>
    public string Tournament_Button_Confirm_score => ResourceManager.GetString(nameof(Tournament_Button_Confirm_score), CultureInfo)!;

    /// <summary>Label of the organizer's button that finishes a running tournament.</summary>
    public string Tournament_Button_Finish => ResourceManager.GetString(nameof(Tournament_Button_Finish), CultureInfo)!;

    /// <summary>Label of the tournament status.</summary>
    public string Tournament_Info_Status => ResourceManager.GetString(nameof(Tournament_Info_Status), CultureInfo)!;

    /// <summary>Header of the participants list; {0} is their number.</summary>
    public string Tournament_Info_Participants_list => ResourceManager.GetString(nameof(Tournament_Info_Participants_list), CultureInfo)!;

    /// <summary>Header of the matches list.</summary>
    public string Tournament_Info_Matches => ResourceManager.GetString(nameof(Tournament_Info_Matches), CultureInfo)!;

    /// <summary>Header of the standings.</summary>
    public string Tournament_Info_Standings => ResourceManager.GetString(nameof(Tournament_Info_Standings), CultureInfo)!;

    /// <summary>A match called to table {0}.</summary>
    public string Tournament_Match_Table => ResourceManager.GetString(nameof(Tournament_Match_Table), CultureInfo)!;

    /// <summary>A match whose score waits for confirmation.</summary>
    public string Tournament_Match_Awaiting_confirmation => ResourceManager.GetString(nameof(Tournament_Match_Awaiting_confirmation), CultureInfo)!;

    /// <summary>Status of a tournament being prepared.</summary>
    public string Tournament_Status_Draft => ResourceManager.GetString(nameof(Tournament_Status_Draft), CultureInfo)!;

    /// <summary>Status of a tournament open for registration.</summary>
    public string Tournament_Status_Registration => ResourceManager.GetString(nameof(Tournament_Status_Registration), CultureInfo)!;

    /// <summary>Status of a running tournament.</summary>
    public string Tournament_Status_Active => ResourceManager.GetString(nameof(Tournament_Status_Active), CultureInfo)!;

    /// <summary>Status of a finished tournament.</summary>
    public string Tournament_Status_Finished => ResourceManager.GetString(nameof(Tournament_Status_Finished), CultureInfo)!;

    /// <summary>Status of a cancelled tournament.</summary>
    public string Tournament_Status_Cancelled => ResourceManager.GetString(nameof(Tournament_Status_Cancelled), CultureInfo)!;

    /// <summary>Refusal of a tournament operation without a text of its own; {0} is the reason's code.</summary>
    public string Tournament_Error => ResourceManager.GetString(nameof(Tournament_Error), CultureInfo)!;

    /// <summary>
    /// Why a tournament operation was refused, from the entry Tournament_Error_{reason}; a reason
    /// without an entry of its own falls back to <see cref="Tournament_Error"/> with its code.
    /// NotEnoughParticipants takes the count {0} and the minimum {1}.
    /// </summary>
    public string TournamentError(ALDENO.Types.TournamentServiceError error) =>
        ResourceManager.GetString($"{nameof(Tournament_Error)}_{error}", CultureInfo) ?? string.Format(Tournament_Error, error);
}
