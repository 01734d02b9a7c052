/*
 * Maps free-form language tags to one of three supported codes, looks up interface text for that
 * code, and builds absolute portal URLs for launcher actions. Languages.Normalize is the single
 * point of language matching: Copy.Get uses it to choose a column in the text table, and
 * OfficialLinks.For uses it for the lang query value, so any tag it does not recognize ends up as
 * English in both. OfficialLinks.IsArticleId is also the rule the news parser applies to
 * identifiers before keeping an entry.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CalnoTra.Launcher {
    internal static class Languages {
        /// <summary>
        /// Null becomes empty, then the tag is trimmed and lower-cased with the invariant culture,
        /// so " PT-pt " gives "pt-BR" and "ES" gives "es". Only an exact "pt" or "es", or one
        /// followed by a hyphen, matches; "esp", "portuguese" and empty input all fall through to
        /// "en", so the result is always one of these three codes.
        /// </summary>
        internal static string Normalize(string value) {
            string tag = (value ?? "").Trim().ToLowerInvariant();
            if (tag == "pt" || tag.StartsWith("pt-", System.StringComparison.Ordinal)) return "pt-BR";
            if (tag == "es" || tag.StartsWith("es-", System.StringComparison.Ordinal)) return "es";
            return "en";
        }
    }

    internal static class Copy {
        /// <summary>
        /// Each key maps to three strings ordered English, Brazilian Portuguese, Spanish, which is
        /// the order Get indexes by. Some entries carry composite-format placeholders ({0}, {1},
        /// {2}) for percent and megabyte values, so all three translations of such a key must keep
        /// the same placeholders.
        /// </summary>
        private static readonly Dictionary<string, string[]> Text = new Dictionary<string, string[]> {
            { "play", new[] { "PLAY", "JOGAR", "JUGAR" } },
            { "account", new[] { "MY ACCOUNT", "MINHA CONTA", "MI CUENTA" } },
            { "news", new[] { "NEWS", "NOTÍCIAS", "NOTICIAS" } },
            { "ranking", new[] { "RANKING", "RANKING", "CLASIFICACIÓN" } },
            { "site", new[] { "OFFICIAL SITE", "SITE OFICIAL", "SITIO OFICIAL" } },
            { "settings", new[] { "SETTINGS", "CONFIGURAÇÕES", "AJUSTES" } },
            { "latest", new[] { "LATEST NEWS", "ÚLTIMAS NOTÍCIAS", "ÚLTIMAS NOTICIAS" } },
            { "ready", new[] { "Ready to begin", "Pronto para começar", "Listo para empezar" } },
            { "tagline", new[] { "Your journey begins here", "Sua jornada começa aqui", "Tu aventura comienza aquí" } },
            { "language", new[] { "Language", "Idioma", "Idioma" } },
            { "displayMode", new[] { "Game display mode", "Modo de exibição do jogo", "Modo de pantalla del juego" } },
            { "windowed", new[] { "Windowed (borders)", "Janela com bordas", "Ventana con bordes" } },
            { "fullscreen", new[] { "Full screen", "Tela cheia", "Pantalla completa" } },
            { "animations", new[] { "Decorative animations", "Animações decorativas", "Animaciones decorativas" } },
            { "minimizeOnPlay", new[] { "Minimize when opening the game", "Minimizar ao abrir o jogo", "Minimizar al abrir el juego" } },
            { "automaticUpdates", new[] { "Updates are checked automatically when the launcher opens.", "As atualizações são verificadas automaticamente ao abrir o launcher.", "Las actualizaciones se comprueban al abrir el launcher." } },
            { "loadingOrb", new[] { "LOADING", "CARREGANDO", "CARGANDO" } },
            { "checkingUpdates", new[] { "Checking for updates…", "Verificando atualizações…", "Buscando actualizaciones…" } },
            { "downloadingUpdate", new[] { "Updating the launcher · {0}%", "Atualizando o launcher · {0}%", "Actualizando el launcher · {0}%" } },
            { "installingUpdate", new[] { "Applying update and restarting…", "Aplicando atualização e reiniciando…", "Aplicando actualización y reiniciando…" } },
            { "restartGame", new[] { "Restart the game to use the updated client? Your current game window will close. Finish your current activity before continuing.", "Reiniciar o jogo para usar o cliente atualizado? A janela atual do jogo será fechada. Conclua sua atividade antes de continuar.", "¿Reiniciar el juego para usar el cliente actualizado? La ventana actual se cerrará. Termina tu actividad antes de continuar." } },
            { "updateUnavailable", new[] { "Update unavailable · current version ready", "Atualização indisponível · versão atual pronta", "Actualización no disponible · versión actual lista" } },
            { "done", new[] { "DONE", "CONCLUÍDO", "LISTO" } },
            { "close", new[] { "Close", "Fechar", "Cerrar" } },
            { "minimize", new[] { "Minimize", "Minimizar", "Minimizar" } },
            { "newsFallbackTitle", new[] { "Discover Aetheria", "Descubra Aetheria", "Descubre Aetheria" } },
            { "newsFallbackSummary", new[] { "Explore the latest news on the official site.", "Veja as novidades no site oficial.", "Descubre las novedades en el sitio oficial." } },
            { "newsLoading", new[] { "Checking the latest news…", "Buscando as últimas notícias…", "Buscando las últimas noticias…" } },
            { "newsUnavailable", new[] { "News unavailable · you can still play", "Notícias indisponíveis · você pode jogar", "Noticias no disponibles · puedes jugar" } },
            { "opening", new[] { "Opening the game…", "Abrindo o jogo…", "Abriendo el juego…" } },
            { "preparing", new[] { "Installing the game · {0}%", "Instalando o jogo · {0}%", "Instalando el juego · {0}%" } },
            { "gameFailed", new[] { "Could not start the game client. Please try again.", "Não foi possível iniciar o cliente do jogo. Tente novamente.", "No se pudo iniciar el cliente del juego. Inténtalo de nuevo." } },
            { "openFailed", new[] { "Could not open your browser. Please visit game-portal.example.", "Não foi possível abrir o navegador. Acesse game-portal.example.", "No se pudo abrir el navegador. Visita game-portal.example." } },
            { "settingsSubtitle", new[] { "Make the launcher your own", "Deixe o launcher do seu jeito", "Personaliza tu launcher" } },
            { "downloading", new[] { "Downloading the game · {0}%\n{1} of {2} MB", "Baixando o jogo · {0}%\n{1} de {2} MB", "Descargando el juego · {0}%\n{1} de {2} MB" } },
            { "downloadFailed", new[] { "Could not download the game. Check your internet connection and press PLAY again: the download continues from where it stopped.", "Não foi possível baixar o jogo. Confira sua internet e clique em JOGAR de novo: o download continua de onde parou.", "No se pudo descargar el juego. Revisa tu conexión y pulsa JUGAR de nuevo: la descarga continúa donde se detuvo." } },
            { "diskFull", new[] { "There is not enough free disk space to install the game. Free about 600 MB and press PLAY again.", "Não há espaço livre em disco para instalar o jogo. Libere cerca de 600 MB e clique em JOGAR de novo.", "No hay espacio libre en disco para instalar el juego. Libera unos 600 MB y pulsa JUGAR de nuevo." } },
            { "serversOnline", new[] { "Servers online", "Servidores online", "Servidores en línea" } },
            { "serversMaintenance", new[] { "Servers under maintenance", "Servidores em manutenção", "Servidores en mantenimiento" } },
            { "browserNote", new[] { "PLAY opens the game in its own window. The first time, the launcher downloads the game once.", "JOGAR abre o jogo em uma janela própria. Na primeira vez, o launcher baixa o jogo uma única vez.", "JUGAR abre el juego en su propia ventana. La primera vez, el launcher descarga el juego una sola vez." } },
            { "portable", new[] { "PORTABLE LAUNCHER", "LAUNCHER PORTÁTIL", "LAUNCHER PORTÁTIL" } },
            { "reducedMotion", new[] { "Reduced motion is enabled in Windows.", "O movimento reduzido está ativado no Windows.", "El movimiento reducido está activado en Windows." } },
            { "retry", new[] { "Check news again", "Buscar notícias novamente", "Volver a buscar noticias" } },
            { "subtitle", new[] { "CHRONICLES OF AETHERIA", "CRÔNICAS DE AETHERIA", "CRÓNICAS DE AETHERIA" } }
        };

        /// <summary>
        /// Picks index 1 for "pt-BR", 2 for "es" and 0 otherwise from the normalized code. The key
        /// is not checked: an unknown key throws KeyNotFoundException from the dictionary indexer.
        /// </summary>
        internal static string Get(string language, string key) {
            string normalized = Languages.Normalize(language);
            return Text[key][normalized == "pt-BR" ? 1 : normalized == "es" ? 2 : 0];
        }
    }

    internal static class OfficialLinks {
        /// <summary>
        /// Accepts 1 to 80 characters: a leading ASCII letter or digit, then up to 79 letters,
        /// digits, dots, underscores or hyphens. \A and \z anchor the whole string, so unlike $ a
        /// trailing newline is rejected.
        /// </summary>
        private static readonly Regex ArticleId = new Regex(
            "\\A[A-Za-z0-9][A-Za-z0-9._-]{0,79}\\z",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Null is rejected before matching, since Regex.IsMatch throws on null input.
        /// </summary>
        internal static bool IsArticleId(string value) {
            return value != null && ArticleId.IsMatch(value);
        }

        /// <summary>
        /// Builds the URL from a fixed route per action plus a query that always begins with the
        /// normalized language, e.g. For("news", "pt", "a1") gives route /atualizacoes with
        /// ?lang=pt-BR&amp;id=a1. Unknown actions throw ArgumentException; articleId is only read
        /// for "news" and is ignored by every other action.
        /// </summary>
        internal static System.Uri For(string action, string language, string articleId) {
            string normalized = Languages.Normalize(language);
            string route;
            string query = "?lang=" + normalized;
            switch (action) {
                case "play":
                    route = "/jogar";
                    break;
                case "account":
                    route = "/conta";
                    break;
                case "news":
                    route = "/atualizacoes";
                    // A null articleId links to the news page without an id; a non-null one must
                    // pass IsArticleId or the call throws instead of building a link.
                    if (articleId != null) {
                        if (!IsArticleId(articleId)) {
                            throw new System.ArgumentException("Invalid news identifier.", "articleId");
                        }
                        // The allowed characters are all unreserved in URIs, so escaping leaves a
                        // valid id unchanged.
                        query += "&id=" + System.Uri.EscapeDataString(articleId);
                    }
                    break;
                case "ranking":
                    route = "/";
                    // The fragment is appended after the query, giving "/?lang=en#ranking" for
                    // English.
                    query += "#ranking";
                    break;
                case "site":
                    route = "/";
                    break;
                default:
                    throw new System.ArgumentException("Unknown launcher action.", "action");
            }
            // Only the route and query vary; scheme and host are fixed in this string.
            return new System.Uri("https://game-portal.example" + route + query, System.UriKind.Absolute);
        }
    }
}
