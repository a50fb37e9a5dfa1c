/*
 * Classifies free text as productive or entertaining by matching it against two multilingual
 * keyword lists. During static initialization each list is turned into CompiledKeyword entries:
 * trimmed, de-duplicated, and given a match mode chosen by script and punctuation. ScoreText tests
 * the entries of each list against the text in order. It adds a fixed weight per matched keyword
 * up to a per-side cap and reports the first matched keyword of each side. Keywords containing
 * kana, CJK ideographs or Hangul use plain substring search; all others use a case-insensitive
 * regex with letter/digit boundaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EarnTime.Windows.App.Services;

/// <summary>
/// Holds no mutable state: the compiled arrays are filled once and only read afterwards.
/// </summary>
internal static class MultilingualKeywordBank
{
    // ============================================================
    // ПРОДУКТИВНОСТЬ — обучение, разработка, работа, стартапы
    // (учеба в любых странах, IT, наука, язык профессии/циклы)
    // ============================================================
    private static readonly string[] ProductiveRaw =
    [
        // IT / языки программирования
        "c#", ".net", "dotnet", "python", "javascript", "typescript", "java", "kotlin",
        "swift", "c++", "rust", "golang", "php", "ruby", "dart", "flutter", "sql", "postgresql",
        "mysql", "mongodb", "redis", "supabase", "firebase", "graphql", "rest api", "microservice",
        "react.js", "reactjs", "react native", "react tutorial", "react hooks",
        "next.js", "nextjs", "vue.js", "vuejs", "angular", "svelte", "node.js", "nodejs",
        "django", "fastapi", "spring boot", "asp.net", "unity tutorial", "unreal engine tutorial",
        "godot tutorial", "docker", "kubernetes", "linux", "ubuntu", "bash", "powershell", "git",
        "github", "gitlab", "ci/cd", "api", "backend", "frontend", "fullstack", "devops",
        "cybersecurity", "pentest", "machine learning", "deep learning", "neural network",
        "data science", "pandas", "pytorch", "tensorflow", "figma", "ui/ux", "blender tutorial",
        "autocad", "photoshop tutorial", "excel tutorial", "power bi", "tableau",
        // Учеба / интеллектуальные темы (любой язык)
        "algorithm", "algorithms", "data structures", "leetcode", "system design",
        "clean architecture", "design patterns", "refactoring", "unit testing", "debugging",
        "compiler", "operating system", "computer networks", "cryptography",
        // Образовательные форматы — любой язык
        "tutorial", "full course", "crash course", "course", "lecture", "lesson", "lessons",
        "learn", "learning", "how to", "guide", "study", "studying", "code", "coding",
        "programming", "documentation", "encyclopedia", "calculator", "spreadsheet",
        "university", "academic", "research", "online learning", "educational", "software development",
        "mathematics", "math", "calculus", "linear algebra", "statistics", "probability",
        "geometry", "physics", "quantum mechanics", "chemistry", "organic chemistry",
        "biology", "genetics", "anatomy", "medicine", "economics", "macroeconomics",
        "microeconomics", "finance", "accounting", "marketing", "entrepreneurship",
        "philosophy", "psychology", "linguistics", "grammar", "vocabulary", "pronunciation",
        "ielts", "toefl", "sat prep", "exam prep", "homework", "thesis", "dissertation",
        "resume", "interview prep", "masterclass", "webinar", "conference talk", "explained",
        "deep dive", "textbook", "workshop", "bootcamp", "project", "task", "bug", "debug", "refactor", "exam", "translate", "formula", "design",

        // ---- Русский: познавательное / разработка / работа / стартапы ----
        "курс", "урок", "лекци", "туториал", "гайд", "обучени", "образовател", "документаци",
        "энциклопеди", "разработк", "программирован", "алгоритм", "архитектур", "паттерн", "объяснени",
        "проект", "задач", "код", "ошибк", "баг", "рефакторинг", "стратеги", "резюме", "собеседовани",
        "эссе", "диплом", "перевод", "исследовани", "таблиц", "формул", "экзамен", "егэ", "огэ",
        "репетитор", "учебник", "конспект", "семинар", "вебинар", "мастеркласс", "доклад", "конференци",
        "инструкци", "практик", "наук", "математик", "алгебр", "геометри", "физик", "хими",
        "биологи", "анатоми", "медицин", "экономик", "финанс", "бухгалтер", "инвестиц", "маркетинг",
        "философи", "психологи", "историческ", "грамматик", "лексик", "английск", "немецк",
        "испанск", "французск", "китайск", "японск", "калькулятор", "словарь", "книг",
        "саморазвити", "продуктивност", "тайм-менеджмент", "стартап", "бизнес", "нейросет",
        "машинное обучени", "база данных", "базы данных", "верстк", "дизайн", "схем",

        // ---- Украинский ----
        "навчанн", "програмуванн", "розробк", "лекці", "посібник", "підручник", "завданн", "іспит",
        "зно", "нмт", "фізик", "хімі", "біологі", "економік", "англійськ", "граматик", "бази даних",
        "документаці", "співбесід", "поясненн", "освіт",

        // ---- Испанский / Португальский ----
        "curso", "cursos", "clase", "clases", "lección", "lecciones", "aprender", "aprendizaje",
        "programación", "desarrollo", "matemáticas", "álgebra", "cálculo", "física", "química",
        "biología", "ciencia", "ciencias", "economía", "finanzas", "filosofía", "gramática",
        "inglés", "universidad", "educación", "guía", "explicación", "conferencia", "taller",
        "estadística", "algoritmos", "estudio", "estudiar", "aula", "aulas",
        "programação", "desenvolvimento", "matemática", "ciência", "economia", "finanças", "inglês",
        "faculdade", "universidade", "educação", "palestra", "explicação", "estudo", "estudar",
        "enem", "concurso", "estatística",

        // ---- Немецкий ----
        "kurs", "lernen", "anleitung", "programmieren", "entwicklung", "vorlesung", "lektion",
        "mathematik", "physik", "chemie", "biologie", "wissenschaft", "wirtschaft", "finanzen",
        "informatik", "erklärung", "schule", "studium", "universität", "prüfung", "abitur",
        "grammatik", "englisch", "algorithmen", "übung",

        // ---- Французский ----
        "cours", "apprendre", "tutoriel", "programmation", "développement", "leçon", "formation",
        "mathématiques", "physique", "chimie", "biologie", "science", "économie", "informatique",
        "université", "éducation", "explication", "conférence", "grammaire", "anglais", "algorithme", "révision", "étudier",

        // ---- Итальянский ----
        "corso", "lezione", "lezioni", "imparare", "programmazione", "sviluppo", "matematica",
        "fisica", "chimica", "biologia", "scienza", "informatica", "università", "spiegazione",
        "grammatica", "inglese", "studiare",

        // ---- Польский ----
        "nauka", "lekcja", "lekcje", "programowanie", "matematyka", "fizyka", "chemia",
        "ekonomia", "informatyka", "poradnik", "wykład", "szkolenie", "matura", "egzamin",
        "angielski", "gramatyka", "algorytmy",

        // ---- Турецкий ----
        "ders", "dersleri", "eğitim", "öğren", "öğrenme", "programlama", "yazılım", "kodlama",
        "matematik", "fizik", "kimya", "biyoloji", "bilim", "ekonomi", "üniversite", "sınav", "yks",
        "kpss", "ingilizce", "anlatım", "konu anlatımı", "algoritma",

        // ---- Голландский / Чешский / Индонезийский / Вьетнамский ----
        "cursus", "leren", "programmeren", "wiskunde", "natuurkunde", "kurz", "učení",
        "programování", "fyzika", "belajar", "pemrograman", "pelajaran", "kuliah", "lập trình",
        "toán học", "vật lý", "khóa học", "bài giảng", "học tiếng anh",

        // ---- Японский ----
        "講座", "入門", "解説", "勉強", "学習", "プログラミング", "コーディング", "数学", "物理",
        "化学", "生物", "科学", "経済", "英語", "英文法", "講義", "授業", "大学", "受験",
        "資格", "アルゴリズム", "開発", "チュートリアル", "教科書", "統計学",

        // ---- Корейский ----
        "강의", "강좌", "공부", "학습", "프로그래밍", "코딩", "개발", "수학", "물리", "화학",
        "생물", "과학", "경제", "영어", "문법", "수업", "대학", "수능", "자격증", "알고리즘",
        "튜토리얼", "입문", "독학", "자료구조",

        // ---- Китайский ----
        "教程", "课程", "教学", "编程", "代码", "开发", "学习", "数学", "物理", "化学", "生物",
        "科学", "经济", "英语", "语法", "讲座", "大学", "考研", "高考", "算法", "入门", "详解", "原理",
        "实战", "数据结构",

        // ---- Арабский ----
        "دورة", "درس", "دروس", "تعلم", "تعليم", "برمجة", "تطوير", "رياضيات", "فيزياء",
        "كيمياء", "أحياء", "علوم", "اقتصاد", "إنجليزي", "قواعد", "شرح", "محاضرة", "جامعة",
        "امتحان", "خوارزميات", "مذاكرة",

        // ---- Хинди / Иврит ----
        "कोर्स", "सीखें", "सीखना", "प्रोग्रामिंग", "कोडिंग", "गणित", "भौतिकी", "रसायन",
        "जीवविज्ञान", "विज्ञान", "अर्थशास्त्र", "अंग्रेजी", "व्याकरण", "ट्यूटोरियल",
        "लेक्चर", "पढ़ाई", "परीक्षा", "अध्ययन",
        "קורס", "שיעור", "למידה", "תכנות", "מתמטיקה", "פיזיקה", "כימיה", "מדע", "מדריך", "הרצאה",
    ];

    // ============================================================
    // РАЗВЛЕЧЕНИЯ — игры, мемы, шоу, коммерческий контент, стримы, и т. д.
    // ============================================================
    private static readonly string[] EntertainmentRaw =
    [
        // Игры и контент про игры
        "minecraft", "roblox", "fortnite", "valorant", "cs2", "cs:go", "csgo", "dota", "dota 2",
        "league of legends", "gta", "gta 5", "gta 6", "pubg", "apex legends", "overwatch",
        "call of duty", "warzone", "brawl stars", "clash royale", "genshin impact", "honkai",
        "elden ring", "cyberpunk 2077", "witcher", "skyrim", "terraria", "among us", "fall guys",
        "stardew valley", "fifa", "fc 24", "fc 25", "ea fc", "nba 2k", "sims 4", "geometry dash",
        "world of tanks", "world of warcraft", "hearthstone", "diablo", "baldur's gate", "helldivers",
        "palworld", "lethal company", "poppy playtime", "fnaf", "five nights at freddy",
        // Геймплей/стримы/мем-форматы
        "gameplay", "walkthrough", "playthrough", "let's play", "lets play", "speedrun",
        "100 days", "hardcore survival", "modpack", "mods showcase", "rtx", "shader", "shaders",
        "fps test", "esports", "gaming", "game", "video game", "gamer", "twitch", "livestream",
        "stream highlights", "montage", "fragmovie", "clutch", "unboxing", "tier list",
        "battle pass", "gacha", "game lore",
        // Явные юмор / развлечения / шоу
        "funny", "hilarious", "meme", "memes", "dank memes", "try not to laugh", "prank",
        "pranks", "comedy", "standup", "stand-up", "skit", "parody", "roast", "diss track",
        "vlog", "daily vlog", "challenge", "24 hours", "react to", "reaction", "reacting",
        "mrbeast", "ishowspeed", "pewdiepie", "sidemen", "compilation", "fails", "best moments",
        "clips", "shorts", "tiktok", "reels", "mukbang", "asmr",
        // Музыка / шоу-бизнес / соцмедиа / досуг
        "drama", "gossip", "celebrity", "paparazzi", "official music video", "music video",
        "music", "lyrics", "lyric video", "song", "remix", "slowed", "reverb", "nightcore",
        "phonk", "rap battle", "freestyle", "concert", "playlist", "lofi beats", "trailer",
        "teaser", "movie", "movies", "film", "films", "cinema", "tv show", "tv series", "television",
        "netflix", "anime", "manga", "manhwa", "amv", "cosplay", "cartoon", "comics",
        "streaming service", "social network", "social networking", "social media",
        "entertainment", "gambling", "casino", "betting", "poker", "slots", "board game",
        "chess", "horoscope", "astrology", "tarot", "porn", "nsfw", "adult video", "video sharing",
        "watch online", "online cinema",

        // ---------------- Русский ----------------
        "майнкрафт", "роблокс", "дота", "фортнайт", "валорант", "бравл старс", "геншин",
        "ворлд оф танкс", "кс2", "кс го", "гта", "гта 5", "террари", "ведьмак", "сталкер",
        "летсплей", "прохождени", "проходження", "выживани", "виживання", "выжил", "хардкор",
        "спидран", "100 дней", "100 днів", "24 часа", "24 години", "я потратил", "я витратив",
        "я купил", "создание мода", "мод на", "моды", "модов", "моди", "сборка модов",
        "шейдер", "скин", "донат", "персонаж", "лор игры", "лор майнкрафт", "сюжет",
        "геймплей", "игр", "ігри", "ігор", "видеоигр", "киберспорт", "стрим", "стрім",
        "твич", "нарезк", "прикол", "приколи", "мем", "меми", "пранк", "стендап", "юмор",
        "гумор", "комеди", "смешн", "смішн", "анекдот", "шутк", "жарт", "шоу", "влог",
        "челлендж", "челендж", "реакция на", "реакции на", "реакція на", "обзор фильма", "клип",
        "кліп", "песн", "пісн", "музык", "музик", "плейлист", "рэп", "трейлер", "кино",
        "кіно", "фильм", "фільм", "кинотеатр", "сериал", "серіал", "мульт", "аниме", "аніме",
        "манг", "комикс", "фанфик", "ролев", "гороскоп", "гадан", "сказк", "сплетн", "поболта",
        "скучно", "развлекател", "розваг", "социальная сеть", "букмекер", "казино", "ставк",
        "шахмат", "настольн", "распаковк", "асмр", "мукбанг", "пхаб",

        // Русские блогеры/стримеры
        "t2x2", "куплинов", "мармок", "братишкин", "эвелон", "бустер", "дима масленников",
        "влад а4", "пугод",

        // ---------------- Испанский / Португальский ----------------
        "juego", "juegos", "jugando", "jogo", "jogos", "jogando", "gracioso", "divertido",
        "risa", "risas", "chiste", "broma", "bromas", "pegadinha", "comedia", "comédia",
        "reacción", "reação", "reto", "desafio", "película", "películas", "filme", "filmes",
        "serie", "série", "novela", "canción", "música", "videoclip", "clipe", "directo", "ao vivo",
        "entretenimiento", "entretenimento", "chisme", "fofoca", "sobreviví", "100 días", "100 dias",
        "caricatura", "desenho", "spiel", "spiele", "zocken", "gezockt", "lustig", "witzig",
        "streich", "komödie", "reaktion", "musikvideo", "lied", "musik", "filme", "serien",
        "unterhaltung", "überleben", "100 tage", "herausforderung", "klatsch", "jeu", "jeux",
        "jouer", "drôle", "marrant", "blague", "comédie", "humour", "chanson", "musique", "clip officiel",
        "réaction", "défi", "divertissement", "dessin animé", "survie", "100 jours", "potins",
        "gioco", "giochi", "giocando", "divertente", "scherzo", "commedia", "canzone", "musica",
        "reazione", "sfida", "intrattenimento", "cartoni", "sopravvivere", "100 giorni",
        "gra", "gry", "gramy", "śmieszne", "beka", "memy", "żart", "komedia", "muzyka", "piosenka",
        "teledysk", "reakcja", "wyzwanie", "rozrywka", "serial", "bajki", "przetrwanie", "100 dni",
        "oyun", "oyunları", "oynuyorum", "komik", "eğlenceli", "şaka", "komedi", "müzik", "şarkı",
        "klip", "tepki", "meydan okuma", "eğlence", "dizi", "çizgi film", "hayatta kalma", "100 gün",
        "canlı yayın", "magazin", "spel", "grappig", "muziek", "komedie", "hra", "hry", "vtipné", "hudba", "písnička", "main game", "lucu", "lagu", "musik", "hiburan", "chơi game", "hài hước", "bài hát", "phim", "giải trí", "hoạt hình",

        // ---------------- Японский ----------------
        "ゲーム", "実況", "プレイ", "マイクラ", "マインクラフト", "アニメ", "漫画", "マンガ",
        "歌ってみた", "踊ってみた", "音楽", "映画", "ドラマ", "面白い", "おもしろ", "爆笑",
        "ドッキリ", "コメディ", "お笑い", "切り抜き", "配信", "生放送", "バラエティ", "ブイログ",
        "大食い", "モッパン", "サバイバル", "100日間", "ガチャ", "雑談",

        // ---------------- Корейский ----------------
        "게임", "플레이", "마인크래프트", "로블록스", "발로란트", "리그 오브 레전드",
        "먹방", "예능", "웃긴", "코미디", "개그", "몰래카메라", "노래", "음악", "뮤직비디오",
        "영화", "드라마", "애니", "만화", "웹툰", "브이로그", "리액션", "챌린지", "생방송",
        "스트리밍", "가챠", "뽑기", "생존", "100일",

        // ---------------- Китайский ----------------
        "游戏", "实况", "我的世界", "王者荣耀", "原神", "英雄联盟", "和平精英", "搞笑", "沙雕",
        "爆笑", "恶搞", "整蛊", "喜剧", "小品", "相声", "动漫", "动画", "番剧", "漫画",
        "音乐", "歌曲", "翻唱", "电影", "电视剧", "综艺", "直播", "切片", "鬼畜", "吃播",
        "开箱", "挑战", "生存", "100天", "抽卡", "八卦",

        // ---------------- Арабский ----------------
        "لعبة", "ألعاب", "قيمنق", "ماينكرافت", "روبلوكس", "فورتنايت", "ببجي", "مضحك", "كوميديا",
        "مقلب", "مقالب", "تحدي", "تحديات", "أغنية", "أغاني", "موسيقى", "فيديو كليب",
        "فيلم", "أفلام", "مسلسل", "مسلسلات", "أنمي", "كرتون", "بث مباشر", "فلوق",
        "ردة فعل", "ترفيه", "سرفايفل", "100 يوم",

        // ---------------- Хинди ----------------
        "गेम", "गेमिंग", "माइनक्राफ्ट", "फ्री फायर", "पबजी", "कॉमेडी", "मजेदार", "फनी",
        "प्रैंक", "चैलेंज", "गाना", "गाने", "संगीत", "म्यूजिक", "फिल्म", "मूवी", "सीरियल",
        "एनीमे", "कार्टून", "व्लॉग", "रिएक्शन", "लाइव स्ट्रीम", "मनोरंजन", "मीम्स",

        // ---------------- Иврит ----------------
        "משחק", "משחקים", "גיימינג", "מיינקראפט", "מצחיק", "קומדיה", "מתיחה", "אתגר", "שיר",
        "מוזיקה", "סרט", "סדרה", "אנימה", "בידור", "וולוג", "לייב",
    ];

    /// <summary>
    /// Static readonly fields initialize in textual order, so these two must stay below the raw
    /// arrays. If they were moved above, CompileList would receive null and the type initializer
    /// would throw on first use of the class. Every regex is built here, so the first use of any
    /// member pays for compiling all patterns of both lists.
    /// </summary>
    private static readonly CompiledKeyword[] CompiledProductive = CompileList(ProductiveRaw);
    private static readonly CompiledKeyword[] CompiledEntertainment = CompileList(EntertainmentRaw);

    /// <summary>
    /// One prepared keyword: the trimmed text kept as Label, plus either a substring flag or a
    /// compiled regex. It is a readonly struct, and IsMatch takes it by in-reference, so array
    /// elements are read without a defensive copy.
    /// </summary>
    private readonly struct CompiledKeyword
    {
        public readonly string Label;
        /// <summary>
        /// True only for keywords containing kana, CJK ideographs or Hangul; Pattern is then null
        /// and Label is searched as a plain substring.
        /// </summary>
        public readonly bool IsSubstringMatch;
        /// <summary>
        /// Non-null exactly when IsSubstringMatch is false; IsMatch relies on this with the
        /// null-forgiving operator.
        /// </summary>
        public readonly Regex? Pattern;

        public CompiledKeyword(string label, bool isSubstringMatch, Regex? pattern)
        {
            Label = label;
            IsSubstringMatch = isSubstringMatch;
            Pattern = pattern;
        }
    }

    /// <summary>
    /// These counts are taken after trimming and case-insensitive de-duplication, so they can be
    /// lower than the raw array lengths. Duplicates are only removed within one list, so a word
    /// present in both lists would count on each side.
    /// </summary>
    public static int ProductiveWordCount => CompiledProductive.Length;
    public static int EntertainmentWordCount => CompiledEntertainment.Length;

    /// <summary>
    /// Сканирует текст (заголовок окна / посты без URL / субтитры), возвращает взвешенные очки
    /// продуктивности и развлечения с безопасными границами слов.
    /// </summary>
    public static (int ProductiveScore, int EntertainmentScore, string? ProductiveKeyword, string? EntertainmentKeyword) ScoreText(
        string text, int prodWeight, int entWeight, int maxMatchesPerSide)
    {
        // Null, empty or whitespace-only text scores zero on both sides and reports no keywords;
        // no regex is run.
        if (string.IsNullOrWhiteSpace(text))
            return (0, 0, null, null);

        // Both sides are scored by identical, independent loops, so which one runs first does not
        // change the result.
        int entScore = 0;
        int entHits = 0;
        string? firstEnt = null;

        // Each keyword is tried in list order until the cap is reached, so the cost grows with the
        // list length as well as the text length.
        foreach (var kw in CompiledEntertainment)
        {
            // Each keyword counts at most once however often it occurs, so a score is the number
            // of distinct matched keywords times the weight. Example: prodWeight 3, cap 2, text
            // "Python tutorial for beginners": "python" and "tutorial" both match, prodScore is 6
            // and ProductiveKeyword is "python".
            if (!IsMatch(text, kw)) continue;
            entScore += entWeight;
            entHits++;
            // This keeps the first match in list order, not the first in order of appearance in
            // the text.
            firstEnt ??= kw.Label;
            // The cap is checked after counting, so a cap of zero or below still allows one hit.
            // With cap N the score tops out at N times the weight, and breaking early skips the
            // remaining regex tests.
            if (entHits >= maxMatchesPerSide) break;
        }

        int prodScore = 0;
        int prodHits = 0;
        string? firstProd = null;

        foreach (var kw in CompiledProductive)
        {
            if (!IsMatch(text, kw)) continue;
            prodScore += prodWeight;
            prodHits++;
            firstProd ??= kw.Label;
            if (prodHits >= maxMatchesPerSide) break;
        }

        // The productive values come first in the tuple even though entertainment was computed
        // first. A side with no match reports score 0 and a null keyword.
        return (prodScore, entScore, firstProd, firstEnt);
    }

    private static bool IsMatch(string text, in CompiledKeyword kw)
    {
        if (kw.IsSubstringMatch)
        {
            // Ordinal case-insensitive search with no word boundaries, because these scripts are
            // not written with spaces between words: "学习" is found inside "深度学习教程".
            return text.Contains(kw.Label, StringComparison.OrdinalIgnoreCase);
        }
        // The regex was compiled with IgnoreCase and CultureInvariant, so case folding does not
        // depend on the current thread culture.
        return kw.Pattern!.IsMatch(text);
    }

    /// <summary>
    /// Turns one raw list into match entries, keeping raw order for every kept keyword. The mode
    /// follows a fixed priority: any kana/CJK/Hangul character gives substring search. Otherwise
    /// any of . # + / : space or hyphen gives hard boundaries on both sides. Otherwise any Cyrillic
    /// letter gives a root that may be followed by more letters. Everything else gets hard
    /// boundaries.
    /// </summary>
    private static CompiledKeyword[] CompileList(string[] rawList)
    {
        // This set is case-insensitive, so entries differing only in case or surrounding spaces
        // collapse to the first one; later duplicates are dropped silently.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<CompiledKeyword>(rawList.Length);

        foreach (var raw in rawList)
        {
            // Trimming happens before the empty and duplicate checks, so a blank entry is skipped
            // and " x" counts as a duplicate of "x".
            var kw = raw.Trim();
            if (string.IsNullOrEmpty(kw)) continue;
            if (!seen.Add(kw)) continue;

            bool cjk = ContainsCjk(kw);

            if (cjk)
            {
                // CJK: substring-поиск без границ слов
                list.Add(new CompiledKeyword(kw, isSubstringMatch: true, pattern: null));
                continue;
            }

            string pattern;
            // This test runs before the Cyrillic branch, so a Cyrillic keyword with a space or
            // hyphen, such as "тайм-менеджмент", gets hard boundaries on both sides and no suffix
            // allowance. Regex.Escape makes '.', '+' and '#' literal. Example: ".net" matches
            // "Learn .NET 8" but not the ".net" inside "asp.net", because the letter before the
            // dot fails the lookbehind.
            if (kw.Contains('.') || kw.Contains('#') || kw.Contains('+') || kw.Contains('/') || kw.Contains(':') || kw.Contains(' ') || kw.Contains('-'))
            {
                // Слова/фразы с пунктуацией/пробелами — матчим как есть с границами по краям буквенно-цифровых символов
                pattern = @"(?<![\p{L}\p{Nd}])" + Regex.Escape(kw) + @"(?![\p{L}\p{Nd}])";
            }
            else if (ContainsCyrillic(kw))
            {
                // Кириллица (ru/uk/bg/sr/mk). Многие русские/украинские корни склоняются после основы
                // (например: «программирован» → «программирования», «математик» → «математики»,
                // «инструкц» → «инструкции»), поэтому суффиксы \p{L}* здесь — осознанный выбор,
                // НЕ ошибка. Границу слева всё равно задаём, чтобы корень не ловился внутри большего слова.
                pattern = @"(?<![\p{L}\p{Nd}])" + Regex.Escape(kw) + @"\p{L}*";
            }
            else
            {
                // Латинский / другой алфавит — целое слово/популярный токен, жёсткие границы
                pattern = @"(?<![\p{L}\p{Nd}])" + Regex.Escape(kw) + @"(?![\p{L}\p{Nd}])";
            }

            // Both regex branches share the same left lookbehind and differ only in the tail. For
            // a Cyrillic root the trailing \p{L}* can never make a match fail, so the root must
            // start a word and may run on: "курс" matches "курсы" but not the "курс" inside
            // "экскурсия". For Latin-script words the lookahead rejects any following letter or
            // digit: "code" matches "Code review" but not "coder" or "codes".
            var regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            // Label stores the trimmed keyword in its original case, and this is the text
            // ScoreText reports.
            list.Add(new CompiledKeyword(kw, isSubstringMatch: false, pattern: regex));
        }

        return list.ToArray();
    }

    /// <summary>
    /// True if any UTF-16 unit lies in the basic Cyrillic block U+0400–U+04FF, so one Cyrillic
    /// letter in a mixed keyword is enough; the Cyrillic supplement blocks are not checked.
    /// </summary>
    private static bool ContainsCyrillic(string word)
    {
        foreach (var c in word)
        {
            if (c >= 0x0400 && c <= 0x04FF) return true;
        }
        return false;
    }

    /// <summary>
    /// Decides substring mode: one character from the listed ranges anywhere in the keyword is
    /// enough. Only single UTF-16 units are checked, so ideographs outside the Basic Multilingual
    /// Plane and Hangul jamo outside the syllable block are not detected and fall through to the
    /// regex path.
    /// </summary>
    private static bool ContainsCjk(string word)
    {
        foreach (var c in word)
        {
            // Японский (ひらがな 3040–309F, カタカナ 30A0–30FF), CJK (4E00–9FFF), Хангул (AC00–D7AF)
            if ((c >= 0x3040 && c <= 0x30FF) || (c >= 0x4E00 && c <= 0x9FFF) || (c >= 0xAC00 && c <= 0xD7AF))
                return true;
        }
        return false;
    }
}
