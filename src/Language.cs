/*
 * Translates every piece of interface text from Uzbek into the chosen UI language. Uzbek is both
 * what is shown in Uzbek mode and the key of the translation table. RibbonText keeps the Uzbek
 * label and tips for each ribbon control id, and Get picks one of them and passes it through L.T.
 * L reads the UI language from Settings at most about once a second, then looks the Uzbek string
 * up in Table to return the Russian or English form. A string that differs by even one character
 * from a Table key is shown in Uzbek in every language. F formats after translating and falls back
 * to the Uzbek pattern if the translation cannot be formatted.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace DraroLio
{
    // =======================================================================
    //  RibbonText - the text shown in the ribbon of the current app, in the
    //  current language.
    //
    //  Keys are the control ids; the values are the Uzbek (base) texts.
    // =======================================================================
    internal class RibbonText
    {
        /// <summary>
        /// Each field holds Uzbek base text or null. Get turns null into an empty string, so a
        /// control with no tip shows nothing rather than failing.
        /// </summary>
        public string Label;
        public string Screentip;
        public string Supertip;

        /// <summary>
        /// Screentip and supertip are optional and default to null. Label is stored as given, and
        /// only text that exactly matches a Table key gets translated later.
        /// </summary>
        public RibbonText(string label, string screentip = null, string supertip = null)
        {
            Label = label;
            Screentip = screentip;
            Supertip = supertip;
        }

        /// <summary>Uzbek text -> translation for the current UI language.</summary>
        public static string Get(Dictionary<string, RibbonText> map, object control, Func<RibbonText, string> pick)
        {
            // The whole lookup is wrapped in try, so any exception raised while reading the
            // control's id, or by the pick delegate, ends in the empty string returned at the end
            // rather than reaching the ribbon.
            try
            {
                RibbonText text;
                // The control's "Id" is read through Com.Str and must match a map key exactly,
                // including case. An id with no entry skips to the empty-string return.
                if (map.TryGetValue(Com.Str(control, "Id"), out text))
                {
                    // pick chooses which of the three texts is wanted, for example the label for a
                    // label callback or the supertip for a supertip callback.
                    string value = pick(text);
                    // A null field gives an empty string without a table lookup. Any other value
                    // goes through L.T, so in Uzbek mode it comes back unchanged, and in Russian
                    // or English mode an Uzbek text with no table entry also comes back as
                    // written.
                    return value == null ? string.Empty : L.T(value);
                }
            }
            catch
            {
            }
            // Reached both for an id with no entry and after any exception caught above.
            return string.Empty;
        }
    }

    // =======================================================================
    //  Language — the interface can be Uzbek, Russian or English.
    //
    //  Uzbek is the base language: the translation dictionary below is keyed
    //  by the Uzbek text. The chosen language is cached for a second instead
    //  of being read from the settings on every lookup.
    // =======================================================================
    internal static class L
    {
        /// <summary>
        /// Null means the language has not been read yet. If Settings.UiLang itself returns null,
        /// the field stays null, and every access reads the settings again.
        /// </summary>
        private static string lang;
        /// <summary>
        /// Time of the last read or set, measured on the local clock with DateTime.Now.
        /// </summary>
        private static DateTime readAt;

        public static string Lang
        {
            get
            {
                // The cached value is reused while it is non-null and less than a second old. For
                // example, if it was read at time t, calls up to t+1 s reuse it, and the first
                // call after that reads Settings.UiLang again. If the clock moves backwards, the
                // difference is negative, and the cache is kept until the clock passes the old
                // reading again.
                if (lang == null || (DateTime.Now - readAt).TotalSeconds > 1)
                {
                    // A language changed in the settings is therefore seen within about a second,
                    // without any other code having to notify this class.
                    lang = Settings.UiLang;
                    readAt = DateTime.Now;
                }
                return lang;
            }
            // Setting the value updates the cache at once, so the next translation uses it without
            // waiting. It does not write to Settings. After a second the getter reads
            // Settings.UiLang again, so the value lasts only if Settings returns the same language
            // by then.
            set { lang = value; readAt = DateTime.Now; }
        }

        /// <summary>Translate Uzbek text into the current UI language.</summary>
        public static string T(string uz)
        {
            // A null input gives null, not an empty string. F relies on this when it passes the
            // result to string.Format.
            if (uz == null) { return null; }
            // Read once into a local, so the two checks below see the same language even if the
            // cache refreshes in between.
            string current = Lang;
            // In Uzbek mode the text is returned as written, without a table lookup, so any string
            // works, listed or not.
            if (current == "uz") { return uz; }
            string[] pair;
            // A text with no entry comes back in Uzbek whatever language is chosen. Callers must
            // pass the exact key text, including the ʻ and ʼ letters and the … character, or the
            // lookup misses.
            if (!Table.TryGetValue(uz, out pair)) { return uz; }
            // Each entry holds Russian at index 0 and English at index 1. Any language other than
            // "uz" and "ru", including null or an unknown code, gets English. For example,
            // T("Saqlash") returns "Сохранить" for "ru", "Save" for "en" and "Saqlash" for "uz".
            return current == "ru" ? pair[0] : pair[1];
        }

        /// <summary>Translate Uzbek text that contains {0}-style placeholders.</summary>
        public static string F(string uz, params object[] args)
        {
            // Translates first, then fills the placeholders. For example, F("Bepul sinov: {0} kun
            // qoldi", 3) gives "Free trial: 3 days left" in English. If the translated pattern
            // throws FormatException, for instance because it uses a placeholder number higher
            // than the arguments given, the Uzbek pattern is formatted instead. An error from that
            // second attempt, or a null uz (which makes string.Format throw
            // ArgumentNullException), is not caught.
            try { return string.Format(T(uz), args); }
            catch (FormatException) { return string.Format(uz, args); }
        }

        /// <summary>
        /// True when this exact Uzbek text has a translation in the dictionary.
        /// </summary>
        public static bool Has(string uz)
        {
            // Checks only for the key, whatever the current language. A null argument makes
            // Dictionary.ContainsKey throw ArgumentNullException.
            return Table.ContainsKey(uz);
        }

        // Rus tarjimasi | Ingliz tarjimasi.
        private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
        {
            { "Server javob bermadi ({0} soniya). Internet tezligini tekshirib, qayta urinib koʻring.",
              new[] { "Сервер не ответил ({0} с). Проверьте скорость интернета и попробуйте снова.",
                      "The server did not respond ({0} s). Check your internet connection and try again." } },
            { "Server bilan bogʻlanib boʻlmadi ({0}). Internetni tekshiring yoki brauzerda shu manzil ochilishini koʻring.",
              new[] { "Не удалось связаться с сервером ({0}). Проверьте интернет или откройте этот адрес в браузере.",
                      "Could not connect to the server ({0}). Check your internet or try opening this address in a browser." } },
            { "Server xatosi ({0}). Birozdan soʻng qayta urinib koʻring.",
              new[] { "Ошибка сервера ({0}). Попробуйте чуть позже.",
                      "Server error ({0}). Please try again shortly." } },

            { "oʻzbekcha (lotin)", new[] { "узбекский (латиница)", "Uzbek (Latin)" } },
            { "oʻzbekcha (kirill)", new[] { "узбекский (кириллица)", "Uzbek (Cyrillic)" } },
            { "ruscha", new[] { "русский", "Russian" } },
            { "inglizcha", new[] { "английский", "English" } },

            { "Tarjima uchun hisobingizga kiring (roʻyxatdan oʻtish bepul).", new[] { "Для перевода войдите в аккаунт (регистрация бесплатна).", "Log in to translate (signing up is free)." } },
            { "Tarjima qilinadigan matn topilmadi.", new[] { "Текст для перевода не найден.", "No text to translate." } },
            { "Tarjima qilinmoqda ({0})…", new[] { "Перевод ({0})…", "Translating ({0})…" } },
            { "Xato.uz: tarjima", new[] { "Xato.uz: перевод", "Xato.uz: translation" } },
            { "Matn allaqachon {0} ekan.", new[] { "Текст уже на этом языке: {0}.", "The text is already in {0}." } },

            { "Avval hujjat oching.", new[] { "Сначала откройте документ.", "Open a document first." } },
            { "Sunʼiy intellekt tekshirmoqda… (bir daqiqagacha)", new[] { "Проверяет искусственный интеллект… (до минуты)", "AI is checking… (up to a minute)" } },
            { "Tekshirilmoqda…", new[] { "Проверка…", "Checking…" } },
            { "Chuqur tekshirish uchun hisobingizga kiring (roʻyxatdan oʻtish bepul).", new[] { "Для глубокой проверки войдите в аккаунт (регистрация бесплатна).", "Log in to use deep check (signing up is free)." } },
            { "Bekor qilindi.", new[] { "Отменено.", "Cancelled." } },
            { "Xato.uz: belgilash", new[] { "Xato.uz: пометки", "Xato.uz: marks" } },
            { "Chuqur: {0} / {1} soʻz", new[] { "Глубокая: {0} / {1} слов", "Deep: {0} / {1} words" } },
            { "Matn oʻzgardi: yangi xatolar matnda belgilangan. Roʻyxatni yangilash uchun «Imloni tekshirish»ni bosing.", new[] { "Текст изменился: новые ошибки отмечены в тексте. Чтобы обновить список, нажмите «Проверить орфографию».", "The text has changed: new errors are marked in the text. Click “Check spelling” to refresh the list." } },
            { "Xato topilmadi. {0} ta soʻz tekshirildi.", new[] { "Ошибок нет. Проверено слов: {0}.", "No errors found. {0} words checked." } },
            { "Tekshiriladigan matn topilmadi.", new[] { "Текст для проверки не найден.", "No text to check." } },
            { "Xato.uz: tuzatish", new[] { "Xato.uz: исправление", "Xato.uz: correction" } },

            { "Oʻgirilmoqda…", new[] { "Конвертация…", "Converting…" } },
            { "Oʻgiriladigan matn topilmadi.", new[] { "Текст для конвертации не найден.", "No text to convert." } },
            { "Xato.uz: oʻtkazib yuborish", new[] { "Xato.uz: пропустить", "Xato.uz: ignore" } },
            { "Xato.uz: lugʻatga qoʻshish", new[] { "Xato.uz: добавить в словарь", "Xato.uz: add to dictionary" } },

            // Ribbon
            { "Imlo", new[] { "Орфография", "Spelling" } },
            { "Tekshirish", new[] { "Проверить", "Check" } },
            { "Imloni tekshirish", new[] { "Проверить орфографию", "Check spelling" } },
            { "Hujjatdagi (yoki belgilangan qismdagi) imlo xatolarini topadi: xato soʻzlar qizil rangga boʻyaladi, toʻgʻri variantlar oʻng tomonda chiqadi.", new[] { "Находит орфографические ошибки в документе (или в выделенном фрагменте): слова с ошибками выделяются красным, варианты исправления появляются справа.", "Finds spelling errors in the document (or the selected part): misspelled words turn red and corrections appear on the right." } },
            { "Chuqur tekshirish", new[] { "Глубокая проверка", "Deep check" } },
            { "Chuqur tekshirish (sunʼiy intellekt)", new[] { "Глубокая проверка (искусственный интеллект)", "Deep check (AI)" } },
            { "Imlodan tashqari: tushib qolgan soʻz, kelishik va qoʻshimchalar mosligi, notoʻgʻri tanlangan soʻz, murakkab gaplarda vergul. Hisob bilan ishlaydi, kunlik limiti bor.", new[] { "Помимо орфографии: пропущенные слова, согласование падежей и окончаний, неверно выбранные слова, запятые в сложных предложениях. Работает с аккаунтом, есть дневной лимит.", "Beyond spelling: missing words, agreement of cases and suffixes, wrong word choice, commas in complex sentences. Requires an account and has a daily limit." } },
            { "Yozish paytida", new[] { "При вводе", "As you type" } },
            { "Yozish paytida tekshirish", new[] { "Проверка при вводе", "Check as you type" } },
            { "Yoqilganda siz yozgan xatboshi bir soniyalik toʻxtashdan keyin tekshiriladi. Xato soʻz ustida sichqonchaning oʻng tugmasini bosing — takliflar chiqadi.", new[] { "Когда включено, абзац, который вы пишете, проверяется после секундной паузы. Щёлкните правой кнопкой по слову с ошибкой — появятся варианты.", "When on, the paragraph you are typing is checked after a one-second pause. Right-click a misspelled word to see suggestions." } },
            { "Tozalash", new[] { "Очистить", "Clear" } },
            { "Xato.uz qoʻygan qizil belgilarni olib tashlaydi. Word’ning oʻz chiziqlari avvalgi holiga qaytadi.", new[] { "Убирает красные пометки Xato.uz. Собственные подчёркивания Word возвращаются в прежнее состояние.", "Removes the red marks added by Xato.uz. Word's own underlines return to their previous state." } },
            { "Toʻliq tozalash", new[] { "Очистить всё", "Clear all" } },
            { "Xato.uz belgilarini ham, Word’ning oʻzbekcha matn ostidagi keraksiz qizil va koʻk chiziqlarini ham olib tashlaydi — hujjat butunlay toza koʻrinadi.", new[] { "Убирает и пометки Xato.uz, и лишние красные и синие подчёркивания Word под узбекским текстом — документ выглядит полностью чистым.", "Removes both Xato.uz marks and Word's unnecessary red and blue underlines under Uzbek text, so the document looks completely clean." } },
            { "Yozuv", new[] { "Алфавит", "Script" } },
            { "Lotinga", new[] { "В латиницу", "To Latin" } },
            { "Lotin yozuviga oʻgirish", new[] { "Конвертировать в латиницу", "Convert to Latin script" } },
            { "Belgilangan matnni (hech narsa belgilanmagan boʻlsa — butun hujjatni) lotin yozuviga oʻgiradi. Formatlash saqlanadi.", new[] { "Переводит выделенный текст (если ничего не выделено — весь документ) на латиницу. Форматирование сохраняется.", "Converts the selected text (or the whole document if nothing is selected) to Latin script. Formatting is kept." } },
            { "Kirillga", new[] { "В кириллицу", "To Cyrillic" } },
            { "Kirill yozuviga oʻgirish", new[] { "Конвертировать в кириллицу", "Convert to Cyrillic script" } },
            { "Belgilangan matnni (hech narsa belgilanmagan boʻlsa — butun hujjatni) kirill yozuviga oʻgiradi. Formatlash saqlanadi.", new[] { "Переводит выделенный текст (если ничего не выделено — весь документ) на кириллицу. Форматирование сохраняется.", "Converts the selected text (or the whole document if nothing is selected) to Cyrillic script. Formatting is kept." } },
            { "Tarjima", new[] { "Перевод", "Translate" } },
            { "Tarjima: oʻzbek, rus, ingliz", new[] { "Перевод: узбекский, русский, английский", "Translate: Uzbek, Russian, English" } },
            { "Belgilangan matnni joyida tarjima qiladi. Hech narsa belgilanmagan boʻlsa — butun hujjatning tarjimasi yangi hujjatda ochiladi, asl hujjat oʻzgarmaydi.", new[] { "Переводит выделенный текст на месте. Если ничего не выделено, перевод всего документа откроется в новом документе, исходный не изменится.", "Translates the selected text in place. If nothing is selected, a translation of the whole document opens in a new document and the original stays unchanged." } },
            { "Oʻzbekchaga (lotin)", new[] { "На узбекский (латиница)", "To Uzbek (Latin)" } },
            { "Oʻzbekchaga (kirill)", new[] { "На узбекский (кириллица)", "To Uzbek (Cyrillic)" } },
            { "Ruschaga", new[] { "На русский", "To Russian" } },
            { "Inglizchaga", new[] { "На английский", "To English" } },
            { "Hisob", new[] { "Аккаунт", "Account" } },
            { "Xato.uz hisobi", new[] { "Аккаунт Xato.uz", "Xato.uz account" } },
            { "Hisobga kirish, kunlik limit va Premium obuna.", new[] { "Вход в аккаунт, дневной лимит и подписка Premium.", "Log in, daily limit and Premium subscription." } },
            { "Sozlamalar", new[] { "Настройки", "Settings" } },
            { "Interfeys tili (oʻzbekcha, ruscha, inglizcha) va yozish paytida tekshirish.", new[] { "Язык интерфейса (узбекский, русский, английский) и проверка при вводе.", "Interface language (Uzbek, Russian, English) and checking as you type." } },

            // Dialogs
            { "Kutilmagan xato:", new[] { "Непредвиденная ошибка:", "Unexpected error:" } },
            { "Batafsil:", new[] { "Подробнее:", "Details:" } },
            { "Premium sahifasini ochaymi?", new[] { "Открыть страницу Premium?", "Open the Premium page?" } },
            { "Hisobga kirasizmi yoki roʻyxatdan oʻtasizmi?", new[] { "Войти в аккаунт или зарегистрироваться?", "Log in or sign up?" } },
            { "Hozir kirasizmi?", new[] { "Войти сейчас?", "Log in now?" } },
            { "Yuklanmoqda…", new[] { "Загрузка…", "Loading…" } },
            { "Premium", new[] { "Premium", "Premium" } },
            { "Bepul", new[] { "Бесплатно", "Free" } },
            { "Bepul sinov: {0} kun qoldi", new[] { "Пробный период: осталось {0} дн.", "Free trial: {0} days left" } },
            { "Sinov muddati tugadi", new[] { "Пробный период закончился", "Trial has ended" } },
            { "Premium olish", new[] { "Получить Premium", "Get Premium" } },
            { "{0} / {1} soʻz", new[] { "{0} / {1} слов", "{0} / {1} words" } },
            { "Mehmon:", new[] { "Гость:", "Guest:" } },
            { "Kirish", new[] { "Войти", "Log in" } },
            { "{0}-slayd", new[] { "слайд {0}", "slide {0}" } },
            { "Hozir oʻzgartirib boʻlmadi. Katakni tahrirlashni tugating (Enter) yoki varaq himoyasini olib tashlang va qayta urinib koʻring.", new[] { "Не удалось внести изменения. Завершите редактирование ячейки (Enter) или снимите защиту листа и попробуйте снова.", "Could not make changes. Finish editing the cell (Enter) or unprotect the sheet and try again." } },

            // Result summaries
            { "{0} ta xato topildi:", new[] { "Найдено ошибок: {0}", "{0} errors found:" } },
            { "Tarjima qilinmoqda…", new[] { "Перевод…", "Translating…" } },

            // Ribbon screentips and supertips
            { "Belgilangan kataklardagi (bitta katak tanlangan boʻlsa — butun varaqdagi) imlo xatolarini topadi. Formulalarga tegilmaydi.", new[] { "Находит орфографические ошибки в выделенных ячейках (если выбрана одна ячейка — на всём листе). Формулы не затрагиваются.", "Finds spelling errors in the selected cells (or the whole sheet if a single cell is selected). Formulas are not touched." } },
            { "Barcha slaydlardagi (shakllar belgilangan boʻlsa — faqat ulardagi) imlo xatolarini topadi.", new[] { "Находит орфографические ошибки на всех слайдах (если выделены фигуры — только в них).", "Finds spelling errors on all slides (or only in the selected shapes)." } },
            { "Belgilangan kataklarni (bitta katak tanlangan boʻlsa — butun varaqni) lotin yozuviga oʻgiradi. Formulalarga tegilmaydi.", new[] { "Переводит выделенные ячейки (если выбрана одна ячейка — весь лист) на латиницу. Формулы не затрагиваются.", "Converts the selected cells (or the whole sheet if a single cell is selected) to Latin script. Formulas are not touched." } },
            { "Belgilangan matnni yoki shakllarni (hech narsa belgilanmagan boʻlsa — barcha slaydlarni) lotin yozuviga oʻgiradi. Formatlash saqlanadi.", new[] { "Переводит выделенный текст или фигуры (если ничего не выделено — все слайды) на латиницу. Форматирование сохраняется.", "Converts the selected text or shapes (or all slides if nothing is selected) to Latin script. Formatting is kept." } },
            { "Belgilangan kataklarni (bitta katak tanlangan boʻlsa — butun varaqni) kirill yozuviga oʻgiradi. Formulalarga tegilmaydi.", new[] { "Переводит выделенные ячейки (если выбрана одна ячейка — весь лист) на кириллицу. Формулы не затрагиваются.", "Converts the selected cells (or the whole sheet if a single cell is selected) to Cyrillic script. Formulas are not touched." } },
            { "Belgilangan matnni yoki shakllarni (hech narsa belgilanmagan boʻlsa — barcha slaydlarni) kirill yozuviga oʻgiradi. Formatlash saqlanadi.", new[] { "Переводит выделенный текст или фигуры (если ничего не выделено — все слайды) на кириллицу. Форматирование сохраняется.", "Converts the selected text or shapes (or all slides if nothing is selected) to Cyrillic script. Formatting is kept." } },
            { "Belgilangan kataklarni (bitta katak tanlangan boʻlsa — butun varaqni) joyida tarjima qiladi.", new[] { "Переводит выделенные ячейки (если выбрана одна ячейка — весь лист) на месте.", "Translates the selected cells (or the whole sheet if a single cell is selected) in place." } },
            { "Belgilangan matnni yoki shakllarni (hech narsa belgilanmagan boʻlsa — barcha slaydlarni) joyida tarjima qiladi.", new[] { "Переводит выделенный текст или фигуры (если ничего не выделено — все слайды) на месте.", "Translates the selected text or shapes (or all slides if nothing is selected) in place." } },
            { "Interfeys tili: oʻzbekcha, ruscha yoki inglizcha.", new[] { "Язык интерфейса: узбекский, русский или английский.", "Interface language: Uzbek, Russian or English." } },

            { "Bekor qilish", new[] { "Отмена", "Cancel" } },
            { "Hujjat hali tekshirilmagan.", new[] { "Документ ещё не проверен.", "The document has not been checked yet." } },
            { "Yana {0} ta xato bor. Tuzatgach, qayta tekshiring.", new[] { "Есть ещё ошибок: {0}. Исправьте эти и проверьте снова.", "{0} more errors. Fix these and check again." } },
            { "Hamma xatolar koʻrib chiqildi.", new[] { "Все ошибки просмотрены.", "All errors reviewed." } },
            { "{0} ta soʻz: {1} ta imlo, {2} ta tinish/grammatika xatosi.", new[] { "Слов: {0}. Ошибок: орфография — {1}, пунктуация/грамматика — {2}.", "{0} words: {1} spelling, {2} punctuation/grammar issues." } },
            { "{0} ta soʻz: {1} ta imlo xatosi.", new[] { "Слов: {0}. Орфографических ошибок: {1}.", "{0} words: {1} spelling errors." } },
            { "Sunʼiy intellekt", new[] { "Искусственный интеллект", "AI" } },
            { "Taklif topilmadi", new[] { "Нет вариантов", "No suggestions" } },
            { "Oʻtkazib yuborish", new[] { "Пропустить", "Ignore" } },
            { "Lugʻatga qoʻshish", new[] { "Добавить в словарь", "Add to dictionary" } },
            { "boʻsh joy", new[] { "пробел", "space" } },
            { "Belgilar olib tashlandi.", new[] { "Пометки удалены.", "Marks removed." } },

            // Task pane (imlo oyna)
            { "Imlo tekshiruvi", new[] { "Проверка орфографии", "Spell check" } },
            { "Xato soʻz:", new[] { "Слово с ошибкой:", "Misspelled word:" } },
            { "Takliflar:", new[] { "Варианты:", "Suggestions:" } },
            { "Almashtirish", new[] { "Заменить", "Replace" } },
            { "Hammasini almashtirish", new[] { "Заменить все", "Replace all" } },
            { "Hammasini oʻtkazib yuborish", new[] { "Пропустить все", "Ignore all" } },
            { "Yopish", new[] { "Закрыть", "Close" } },
            { "Qolgan xatolar: {0}", new[] { "Осталось ошибок: {0}", "Errors left: {0}" } },
            { "Xato.uz: imlo", new[] { "Xato.uz: орфография", "Xato.uz: spelling" } },
            { "Tekshiruv tugadi. {0} ta soʻz tuzatildi.", new[] { "Проверка завершена. Исправлено слов: {0}.", "Check complete. {0} words corrected." } },
            { "Tekshiruv tugadi.", new[] { "Проверка завершена.", "Check complete." } },

            // Hisob oynasi (account)
            { "hisobga kirish", new[] { "вход в аккаунт", "log in" } },
            { "Hisobingizga kiring", new[] { "Войдите в аккаунт", "Log in to your account" } },
            { "Parol", new[] { "Пароль", "Password" } },
            { "Roʻyxatdan oʻtish", new[] { "Регистрация", "Sign up" } },
            { "Parolni unutdingizmi?", new[] { "Забыли пароль?", "Forgot password?" } },
            { "Email va parolni kiriting.", new[] { "Введите email и пароль.", "Enter your email and password." } },
            { "Kirilmoqda…", new[] { "Вход…", "Logging in…" } },
            { "hisob", new[] { "аккаунт", "account" } },

            // Sahifa ichidagi sarlavhalar
            { "Hammasi bepul", new[] { "Всё бесплатно", "Everything is free" } },
            { "Bugun {0} ta soʻz tekshirildi. Tarjima ham ochiq.", new[] { "Сегодня проверено слов: {0}. Перевод тоже доступен.", "{0} words checked today. Translation is available too." } },
            { "Premium faol", new[] { "Premium активен", "Premium is active" } },
            { "{0} gacha", new[] { "до {0}", "until {0}" } },
            { "Bugun {0} ta soʻz tekshirildi. Cheklov yoʻq.", new[] { "Сегодня проверено слов: {0}. Без ограничений.", "{0} words checked today. No limits." } },
            { "Hozir sotib olsangiz, Premium sinov tugagan kundan boshlanadi.", new[] { "Если купите сейчас, Premium начнётся после окончания пробного периода.", "If you buy now, Premium starts when your trial ends." } },
            { "Bepul sinov muddati tugadi", new[] { "Пробный период закончился", "Your free trial has ended" } },
            { "Imlo tekshirish uchun Premium obunani tanlang.", new[] { "Для проверки орфографии оформите Premium.", "Choose Premium to keep checking spelling." } },
            { "Hisobni boshqarish", new[] { "Управление аккаунтом", "Manage account" } },
            { "Ochilmoqda…", new[] { "Открытие…", "Opening…" } },
            { "Hisobdan chiqish", new[] { "Выйти из аккаунта", "Log out" } },
            { "Chiqilmoqda…", new[] { "Выход…", "Logging out…" } },
            { "Versiya {0}", new[] { "Версия {0}", "Version {0}" } },
            // Settings
            { "sozlamalar", new[] { "настройки", "settings" } },
            { "Interfeys tili", new[] { "Язык интерфейса", "Interface language" } },
            { "Siz yozgan xatboshi bir soniyalik toʻxtashdan keyin tekshiriladi. Xato soʻz ustida sichqonchaning oʻng tugmasini bosing — takliflar chiqadi.", new[] { "Абзац, который вы пишете, проверяется после секундной паузы. Щёлкните правой кнопкой по слову с ошибкой — появятся варианты.", "The paragraph you are typing is checked after a one-second pause. Right-click a misspelled word to see suggestions." } },
            { "Bu imkoniyat faqat Word'da ishlaydi.", new[] { "Эта функция работает только в Word.", "This feature works only in Word." } },
            { "Jurnal faylini ochish", new[] { "Открыть файл журнала", "Open log file" } },
            { "Saqlash", new[] { "Сохранить", "Save" } },
            { "Xato.uz: lotinga", new[] { "Xato.uz: в латиницу", "Xato.uz: to Latin" } },
            { "Xato.uz: kirillga", new[] { "Xato.uz: в кириллицу", "Xato.uz: to Cyrillic" } },
        };
    }
}
