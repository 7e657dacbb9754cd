/*
 * Maps dotted, dot-separated keys to Azerbaijani user-interface text through a single static
 * read-only dictionary. The key prefixes match the comment headings that group the entries, such
 * as protection states, decision reasons, camera health, events, enrollment, the owner gate and
 * the status notch. Most values are plain text. Some are composite format strings whose `{n}`
 * placeholders a caller must fill with `string.Format`, for example "Enroll.Progress" with 3 and 6
 * gives "Nümunə 3/6", and "Security.AbsenceGraceExplanation" formats 29.6 with `{0:0}` as "30".
 */
namespace PelneDex.App.Localization;

/// <summary>
/// Complete Azerbaijani (Azərbaycan dili, Latin script) localization.
///
/// <para>Translation rules followed:</para>
/// <list type="bullet">
/// <item>Correct Azerbaijani letters used throughout: <c>ə Ə ı İ ö Ö ü Ü ğ Ğ ş Ş ç Ç</c>.</item>
/// <item>Security distinctions preserved: <c>unknown person</c> ≠ <c>spoof / fake face</c> ≠
///       <c>unavailable camera</c> ≠ <c>privacy breach</c> ≠ <c>uncertainty timeout</c>.</item>
/// </list>
/// </summary>
public static class AzerbaijaniStrings
{
    /// <summary>
    /// Built once by a collection initializer and returned as the same instance on every get.
    /// Indexer-style entries mean a repeated key would overwrite the earlier value rather than
    /// throw. Lookups use the default ordinal, case-sensitive comparer, so "Common.Ok" and
    /// "common.ok" are different keys. Reading an absent key through the indexer throws
    /// `KeyNotFoundException`, while `TryGetValue` returns false. Placeholder counts differ per
    /// key: "Dashboard.GraceActive" needs two arguments (fingers, then minutes),
    /// "Dashboard.GraceRemaining" uses `{0:0.0}`, so 12.34 shows one decimal digit.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Values { get; } = new Dictionary<string, string>
    {
        // ----- Application / navigation -----------------------------------
        ["App.Title"] = "PelneDex — Fasiləsiz Vizual Autentifikasiya",
        ["App.ShortTitle"] = "PelneDex",
        ["Nav.Dashboard"] = "İdarə paneli",
        ["Nav.Users"] = "İstifadəçilər",
        ["Nav.Security"] = "Təhlükəsizlik",
        ["Nav.Camera"] = "Kamera",
        ["Nav.Events"] = "Hadisələr",
        ["Nav.Settings"] = "Parametrlər",
        ["Nav.About"] = "Haqqında",

        // ----- Protection states ------------------------------------------
        ["Protection.SetupRequired"] = "İlkin quraşdırma tələb olunur",
        ["Protection.Inactive"] = "Qoruma aktiv deyil",
        ["Protection.Starting"] = "Qoruma işə salınır",
        ["Protection.Active"] = "Qoruma aktivdir",
        ["Protection.WaitingForCamera"] = "Kamera gözlənilir",
        ["Protection.Verifying"] = "Yoxlanılır",
        ["Protection.Grace"] = "İstifadəçi gözlənilir",
        ["Protection.UnknownPerson"] = "Naməlum şəxs aşkarlandı",
        ["Protection.SpoofSuspected"] = "Saxta üz şübhəsi",
        ["Protection.Degraded"] = "Qoruma zəifləyib",
        ["Protection.Locking"] = "Kompüter kilidlənir",
        ["Protection.Locked"] = "Kompüter kilidlidir",
        ["Protection.Suspended"] = "Sistem yuxu rejimindədir",
        ["Protection.Error"] = "Xəta",

        // ----- Decision reasons (user-facing, no scores) ------------------
        ["Reason.MonitoringDisabled"] = "Monitorinq söndürülüb",
        ["Reason.MonitoringStarting"] = "Kamera və modellər hazırlanır",
        ["Reason.AuthorizedPresence"] = "İcazəli istifadəçi görünür",
        ["Reason.AbsenceGrace"] = "Üz görünmür, gözləmə müddəti gedir",
        ["Reason.AbsenceTimeout"] = "Gözləmə müddəti bitdi",
        ["Reason.UnknownPersonSuspected"] = "Naməlum şəxs şübhəsi",
        ["Reason.UnknownPersonConfirmed"] = "Naməlum şəxs təsdiqləndi",
        ["Reason.PrivacyBreach"] = "Məxfilik pozuntusu: əlavə şəxs",
        ["Reason.SpoofSuspected"] = "Saxta üz şübhəsi",
        ["Reason.SpoofConfirmed"] = "Saxta üz təsdiqləndi",
        ["Reason.RecognitionUncertain"] = "Tanıma qeyri-müəyyəndir",
        ["Reason.RecognitionUncertaintyTimeout"] = "Qeyri-müəyyənlik həddi keçdi",
        ["Reason.AuthorizationExpired"] = "İcazənin təsdiqi köhnəldi",
        ["Reason.CameraOutage"] = "Kamera itkisi",
        ["Reason.CameraOutageTimeout"] = "Kamera uzun müddət əlçatmazdır",
        ["Reason.CameraRecoveryHalted"] = "Kamera bərpa olunmur, qoruma dayandırıldı",
        ["Reason.SessionLocked"] = "Windows sessiyası kilidləndi",
        ["Reason.SessionUnlocked"] = "Windows sessiyası açıldı",
        ["Reason.SessionSuspended"] = "Sistem yuxu rejiminə keçdi",
        ["Reason.SessionResumed"] = "Sistem oyandı",
        ["Reason.LockNotConfirmed"] = "Kilid təsdiqlənmədi",
        ["Reason.EngineFault"] = "Təhlükəsizlik mühərriki xətası",
        ["Reason.None"] = "—",

        // ----- Camera health ----------------------------------------------
        ["Camera.NotConfigured"] = "Seçilməyib",
        ["Camera.Ok"] = "İşləyir",
        ["Camera.Disconnected"] = "Bağlantı kəsilib",
        ["Camera.PermissionDenied"] = "İcazə yoxdur",
        ["Camera.Busy"] = "Başqa proqram istifadə edir",
        ["Camera.Stalled"] = "Kadr gəlmir",
        ["Camera.Error"] = "Xəta",

        // ----- Liveness ----------------------------------------------------
        ["Liveness.Live"] = "Canlı",
        ["Liveness.SpoofSuspected"] = "Saxta",
        ["Liveness.Uncertain"] = "Qeyri-müəyyən",
        ["Liveness.Unavailable"] = "Aktiv deyil",

        // ----- Dashboard ---------------------------------------------------
        ["Dashboard.ProtectionStatus"] = "Qoruma vəziyyəti",
        ["Dashboard.CameraStatus"] = "Kamera",
        ["Dashboard.RecognizedUser"] = "Tanınan istifadəçi",
        ["Dashboard.Liveness"] = "Canlılıq yoxlaması",
        ["Dashboard.VisibleFaces"] = "Görünən üzlər",
        ["Dashboard.LastEvent"] = "Son hadisə",
        ["Dashboard.NoUser"] = "Yoxdur",
        ["Dashboard.NoEvent"] = "Hələ heç bir hadisə qeydə alınmayıb.",
        ["Dashboard.StartProtection"] = "Qorumanı başlat",
        ["Dashboard.StopProtection"] = "Qorumanı dayandır",
        ["Dashboard.CompleteSetup"] = "İlkin quraşdırmanı tamamla",
        ["Dashboard.AddOwner"] = "Sahib istifadəçi əlavə et",
        ["Dashboard.SelectCamera"] = "Kamera seç",
        ["Dashboard.GraceRemaining"] = "Qalan vaxt: {0:0.0} san",
        ["Dashboard.RecoverCamera"] = "Kameranı yenidən yoxla",
        ["Dashboard.NoticeSetupRequired"] =
            "Qoruma hələ aktiv deyil. Davam etmək üçün əvvəlcə sahib istifadəçini qeydiyyatdan keçirin.",
        ["Dashboard.NoticeNoCamera"] =
            "Qoruma hələ aktiv deyil. Davam etmək üçün əvvəlcə kamera seçin.",
        ["Dashboard.NoticeModelFailure"] =
            "Tanıma modelləri yoxlanışdan keçmədi. Qoruma işə salına bilməz.",
        ["Dashboard.NoticeConfigurationCorrupted"] =
            "Konfiqurasiya faylı oxunmadı, təhlükəsiz standart dəyərlər tətbiq olundu.",
        ["Dashboard.NoticeTemplatesDegraded"] =
            "Bəzi biometrik şablonlar oxunmadı. Həmin istifadəçiləri yenidən qeydiyyatdan keçirin.",
        ["Dashboard.PreviewTitle"] = "Canlı görüntü",
        ["Dashboard.PreviewEnable"] = "Canlı görüntünü göstər",
        ["Dashboard.PreviewUnavailable"] = "Canlı görüntü mövcud deyil",
        ["Dashboard.PreviewUnavailableBody"] = "Əvvəlcə kamera seçin və kameranı yoxlayın.",
        ["Dashboard.PreviewInactive"] = "Görüntü qoruma işləyərkən göstərilir.",
        ["Dashboard.GoToCamera"] = "Kamera səhifəsinə keç",

        // ----- Users -------------------------------------------------------
        ["Users.Add"] = "İstifadəçi əlavə et",
        ["Users.AddFirst"] = "İlk istifadəçini əlavə et",
        ["Users.ReEnroll"] = "Yenidən qeydiyyatdan keçir",
        ["Users.Disable"] = "Deaktiv et",
        ["Users.Enable"] = "Aktiv et",
        ["Users.Remove"] = "Sil",
        ["Users.Name"] = "Ad",
        ["Users.Role"] = "Rol",
        ["Users.Status"] = "Vəziyyət",
        ["Users.ValidUntil"] = "Etibarlılıq müddəti",
        ["Users.Enabled"] = "Aktiv",
        ["Users.Disabled"] = "Deaktiv",
        ["Users.Expired"] = "Müddəti bitib",
        ["Users.Unlimited"] = "Limitsiz",
        ["Users.EmptyTitle"] = "Hələ heç bir istifadəçi əlavə edilməyib.",
        ["Users.EmptyBody"] =
            "İlk istifadəçini əlavə edərək PelneDex qorumasını qurmağa başlayın.",
        ["Users.ConfirmRemoveTitle"] = "İstifadəçini silmək?",
        ["Users.ConfirmRemove"] =
            "\"{0}\" istifadəçisi və onun biometrik şablonu həmişəlik silinəcək. "
            + "Bu əməliyyatı geri qaytarmaq mümkün deyil.",
        ["Users.ConfirmRemoveCancel"] = "Ləğv et",
        ["Users.ConfirmRemoveAccept"] = "İstifadəçini sil",
        ["Users.LastOwnerProtected"] =
            "Sonuncu sahib istifadəçi silinə və ya deaktiv edilə bilməz.",

        // ----- Roles -------------------------------------------------------
        ["Role.Owner"] = "Sahib",
        ["Role.TrustedUser"] = "Etibarlı istifadəçi",
        ["Role.TemporaryUser"] = "Müvəqqəti istifadəçi",

        // ----- Security (owner-only) ---------------------------------------
        ["Security.Profile"] = "Təhlükəsizlik profili",
        ["Security.Profile.Balanced"] = "Balanslı",
        ["Security.Profile.Strict"] = "Sərt",
        ["Security.Profile.Custom"] = "Fərdi",
        ["Security.ProfileHint"] =
            "Profil gözləmə müddətini və naməlum şəxsə reaksiya sürətini müəyyən edir.",
        ["Security.AbsenceGrace"] = "Üz görünməyəndə gözləmə müddəti",
        ["Security.AbsenceGraceExplanation"] =
            "İcazəli istifadəçi görünmədikdə Windows {0:0} saniyədən sonra kilidlənəcək.",
        ["Security.StrictPrivacy"] = "Yanınızda naməlum şəxs aşkarlandıqda kilidlə",
        ["Security.StrictPrivacyHint"] =
            "İcazəli istifadəçi görünsə belə, kadrda naməlum şəxs varsa kompüter kilidlənir.",
        ["Security.AllowMultiple"] = "Birdən çox icazəli istifadəçiyə icazə ver",
        ["Security.AllowMultipleHint"] =
            "Söndürüldükdə kadrda yalnız bir icazəli istifadəçi ola bilər.",
        ["Security.Advanced"] = "Qabaqcıl parametrlər",
        ["Security.AdvancedWarning"] =
            "Bu dəyərlər tanınmanın dəqiqliyinə birbaşa təsir edir. "
            + "Yalnız nə etdiyinizi bilirsinizsə dəyişin.",
        ["Security.AuthorizedSimilarity"] = "Tanıma qəbul həddi",
        ["Security.LiveConfidence"] = "Canlılıq qəbul həddi",
        ["Security.SpoofConfidence"] = "Saxtakarlıq həddi",
        ["Security.Save"] = "Yadda saxla",
        ["Security.Saved"] = "Parametrlər yadda saxlanıldı.",
        ["Security.InvalidValues"] =
            "Bəzi dəyərlər icazə verilən aralıqdan kənardır və saxlanılmadı.",

        // ----- Camera page -------------------------------------------------
        ["CameraPage.Device"] = "Kamera cihazı",
        ["CameraPage.Refresh"] = "Siyahını yenilə",
        ["CameraPage.Test"] = "Kameranı yoxla",
        ["CameraPage.StopPreview"] = "Görüntünü dayandır",
        ["CameraPage.Preview"] = "Canlı görüntü",
        ["CameraPage.PreviewEmptyTitle"] = "Canlı görüntü mövcud deyil",
        ["CameraPage.PreviewEmptyBody"] =
            "Kameranı yoxlamaq üçün cihaz seçin və \"Kameranı yoxla\" düyməsini basın.",
        ["CameraPage.Guidance"] =
            "Üzünüz kadrın mərkəzində və təxminən qol uzunluğu məsafəsində olsun.",
        ["CameraPage.NoDevices"] = "Heç bir kamera tapılmadı.",
        ["CameraPage.NotSelected"] = "Kamera seçilməyib.",
        ["CameraPage.Working"] = "Kamera işləyir",
        ["CameraPage.OpenFailed"] = "Kamera açıla bilmədi",
        ["CameraPage.PermissionDenied"] = "Kamera icazəsi yoxdur",
        ["CameraPage.Busy"] = "Kamera başqa proqram tərəfindən istifadə olunur",
        ["CameraPage.FaceDetected"] = "Üz aşkarlandı",
        ["CameraPage.FaceNotDetected"] = "Üz aşkar edilmədi",
        ["CameraPage.State"] = "Kamera vəziyyəti",
        ["CameraPage.Resolution"] = "Görüntü ölçüsü",
        ["CameraPage.FaceState"] = "Üz aşkarlanması",
        ["CameraPage.MonitoringActive"] =
            "Kameranı dəyişmək və ya yoxlamaq üçün əvvəlcə qorumanı dayandırın.",
        ["CameraPage.ModelsUnavailable"] =
            "Tanıma modelləri yüklənmədiyi üçün üz aşkarlanması işləmir.",

        // ----- Events ------------------------------------------------------
        ["Events.Clear"] = "Tarixçəni sil",
        ["Events.Refresh"] = "Yenilə",
        ["Events.Search"] = "Axtar",
        ["Events.FilterSeverity"] = "Əhəmiyyət",
        ["Events.FilterType"] = "Hadisə növü",
        ["Events.FilterAll"] = "Hamısı",
        ["Events.ClearFilters"] = "Filtrləri təmizlə",
        ["Events.ConfirmTitle"] = "Hadisə tarixçəsini silmək?",
        ["Events.ConfirmMessage"] =
            "Bütün saxlanılmış hadisə qeydləri silinəcək. Bu əməliyyatı geri qaytarmaq mümkün deyil.",
        ["Events.ConfirmCancel"] = "Ləğv et",
        ["Events.ConfirmAccept"] = "Tarixçəni sil",
        ["Events.EmptyTitle"] = "Hələ heç bir hadisə qeydə alınmayıb.",
        ["Events.EmptyBody"] =
            "Qoruma işə düşdükdən sonra təhlükəsizlik hadisələri burada görünəcək.",
        ["Events.NoMatchTitle"] = "Uyğun hadisə tapılmadı.",
        ["Events.NoMatchBody"] = "Axtarış sözünü və ya filtrləri dəyişin.",
        ["Events.Time"] = "Vaxt",
        ["Events.Type"] = "Hadisə",
        ["Events.Severity"] = "Əhəmiyyət",
        ["Events.Context"] = "Təfərrüat",
        ["Events.Retention"] = "Saxlanma müddəti (gün)",
        ["Events.Count"] = "{0} qeyd",

        // ----- Event types -------------------------------------------------
        ["Event.ApplicationStarted"] = "Proqram başladı",
        ["Event.ApplicationStopped"] = "Proqram dayandı",
        ["Event.ProtectionEnabled"] = "Qoruma aktivləşdirildi",
        ["Event.ProtectionDisabled"] = "Qoruma dayandırıldı",
        ["Event.ProtectionPaused"] = "Qoruma müvəqqəti dayandırıldı",
        ["Event.ProtectionResumed"] = "Qoruma davam etdirildi",
        ["Event.SecurityStateChanged"] = "Vəziyyət dəyişdi",
        ["Event.UnknownPersonDetected"] = "Naməlum şəxs aşkarlandı",
        ["Event.SpoofSuspected"] = "Saxta üz şübhəsi",
        ["Event.PrivacyBreachDetected"] = "Məxfilik pozuntusu",
        ["Event.WorkstationLockRequested"] = "Kilid tələb olundu",
        ["Event.WorkstationLocked"] = "Kompüter kilidləndi",
        ["Event.WorkstationUnlocked"] = "Kilid açıldı",
        ["Event.SessionSuspended"] = "Sistem yuxuya getdi",
        ["Event.SessionResumed"] = "Sistem oyandı",
        ["Event.CameraUnavailable"] = "Kamera əlçatan deyil",
        ["Event.CameraRestored"] = "Kamera bərpa olundu",
        ["Event.MonitoringDegraded"] = "Monitorinq zəiflədi",
        ["Event.UserEnrolled"] = "İstifadəçi qeydiyyatdan keçdi",
        ["Event.UserReEnrolled"] = "İstifadəçi yenidən qeydiyyatdan keçdi",
        ["Event.UserRevoked"] = "İstifadəçi silindi",
        ["Event.UserDisabled"] = "İstifadəçi deaktiv edildi",
        ["Event.UserEnabled"] = "İstifadəçi aktiv edildi",
        ["Event.TemporaryUserExpired"] = "Müvəqqəti istifadəçinin müddəti bitdi",
        ["Event.ConfigurationChanged"] = "Parametrlər dəyişdi",
        ["Event.ModelLoadFailed"] = "Model yüklənmədi",
        ["Event.ModelIntegrityFailed"] = "Model bütövlüyü pozulub",
        ["Event.StorageFailure"] = "Yaddaş xətası",
        ["Event.CriticalError"] = "Kritik xəta",
        ["Event.OwnerGuardChallenged"] = "Sahib yoxlaması istənildi",
        ["Event.OwnerGuardPassed"] = "Sahib yoxlaması keçildi",
        ["Event.OwnerGuardFailed"] = "Sahib yoxlaması uğursuz oldu",
        ["Event.OwnerGuardLockout"] = "Sahib yoxlaması müvəqqəti bloklandı",
        ["Event.OwnerGuardSettingsChanged"] = "Sahib yoxlaması parametrləri dəyişdi",
        ["Event.OwnerPassphraseChanged"] = "Sahib şifrəsi dəyişdi",
        ["Event.OwnerGraceStarted"] = "Sahib jesti ilə güzəşt başladı",
        ["Event.OwnerGraceEnded"] = "Sahib jesti ilə güzəşt bitdi",
        ["Event.UserValidityChanged"] = "İstifadəçinin etibarlılıq müddəti dəyişdi",

        // ----- Severity ----------------------------------------------------
        ["Severity.Information"] = "Məlumat",
        ["Severity.Warning"] = "Xəbərdarlıq",
        ["Severity.Critical"] = "Kritik",

        // ----- Enrollment --------------------------------------------------
        ["Enroll.Title"] = "Üz qeydiyyatı",
        ["Enroll.Start"] = "Başla",
        ["Enroll.Capture"] = "Nümunə götür",
        ["Enroll.Cancel"] = "Ləğv et",
        ["Enroll.Finish"] = "Tamamla",
        ["Enroll.NameLabel"] = "Ad",
        ["Enroll.RoleLabel"] = "Rol",
        ["Enroll.ValidUntilLabel"] = "Müvəqqəti icazənin bitmə tarixi",
        ["Enroll.Progress"] = "Nümunə {0}/{1}",
        ["Enroll.Step.LookStraightAhead"] = "Düz kameraya baxın",
        ["Enroll.Step.TurnSlightlyLeft"] = "Başınızı bir az sola çevirin",
        ["Enroll.Step.TurnSlightlyRight"] = "Başınızı bir az sağa çevirin",
        ["Enroll.Step.RaiseChinSlightly"] = "Çənənizi bir az yuxarı qaldırın",
        ["Enroll.Step.LowerChinSlightly"] = "Çənənizi bir az aşağı salın",
        ["Enroll.Step.LookStraightAheadAgain"] = "Yenidən düz kameraya baxın",
        ["Enroll.Rejection.CameraUnavailable"] = "Kameradan görüntü alınmır.",
        ["Enroll.Rejection.NoFace"] = "Üz görünmür.",
        ["Enroll.Rejection.MultipleFaces"] =
            "Kadrda birdən çox üz var. Tək qalın.",
        ["Enroll.Rejection.LowQuality"] = "Görüntünün keyfiyyəti kifayət etmir.",
        ["Enroll.Rejection.LivenessFailed"] =
            "Canlılıq yoxlaması keçmədi. Şəkil və ya ekran qəbul edilmir.",
        ["Enroll.Rejection.LivenessUncertain"] =
            "Canlılıq təsdiqlənmədi. İşığı yaxşılaşdırın.",
        ["Enroll.Rejection.EmbeddingUnavailable"] = "Biometrik şablon yaradıla bilmədi.",
        ["Enroll.Rejection.PoseTooSimilar"] =
            "Bu poza əvvəlkinə çox oxşayır. Başınızı bir az tərpədin.",
        ["Enroll.Quality.TooSmall"] = "Üz çox kiçikdir, kameraya yaxınlaşın.",
        ["Enroll.Quality.Blurred"] = "Görüntü bulanıqdır, tərpənməyin.",
        ["Enroll.Quality.ExtremeAngle"] = "Bucaq çox kəskindir.",
        ["Enroll.Quality.PoorExposure"] = "İşıq uyğun deyil.",
        ["Enroll.Quality.PartiallyOutsideFrame"] = "Üz kadrdan kənara çıxır.",
        ["Enroll.Quality.LowDetectionConfidence"] = "Üz aydın seçilmir.",
        ["Enroll.Quality.FaceCropUnusable"] = "Üz təsviri emal oluna bilmədi, yenidən cəhd edin.",
        ["Enroll.Success"] = "Qeydiyyat tamamlandı.",
        ["Enroll.Failed"] = "Qeydiyyat tamamlanmadı.",
        ["Enroll.DuplicateTitle"] = "Oxşar profil tapıldı",
        ["Enroll.Duplicate"] =
            "Bu üz artıq qeydiyyatdan keçmiş \"{0}\" istifadəçisinə çox oxşayır. "
            + "Yenə də əlavə edilsin?",
        ["Enroll.DuplicateAccept"] = "Yenə də əlavə et",
        ["Enroll.DuplicateCancel"] = "Ləğv et",
        ["Enroll.NameRequired"] = "Ad boş ola bilməz.",
        ["Enroll.CameraRequired"] = "Əvvəlcə Kamera səhifəsindən cihaz seçin.",
        ["Enroll.ModelsUnavailable"] =
            "Tanıma modelləri yüklənmədiyi üçün qeydiyyat mümkün deyil.",

        // ----- First-run wizard -------------------------------------------
        ["FirstRun.Title"] = "İlk quraşdırma",
        ["FirstRun.WelcomeHeader"] = "PelneDex-a xoş gəlmisiniz",
        ["FirstRun.WelcomeBody"] =
            "PelneDex kameradan istifadə edərək kompüter qarşısında səlahiyyətli istifadəçinin "
            + "olub-olmadığını davamlı yoxlayır. İcazəli istifadəçi uzaqlaşdıqda və ya naməlum "
            + "şəxs aşkarlandıqda Windows avtomatik kilidlənir.",
        ["FirstRun.PrivacyHeader"] = "Məxfilik",
        ["FirstRun.PrivacyBody"] =
            "Bütün emal bu kompüterdə aparılır. Video yazılmır, adi kadrlar diskə saxlanılmır, "
            + "biometrik şablonlar Windows istifadəçi hesabına bağlı şəkildə şifrələnir. "
            + "Autentifikasiya üçün internet lazım deyil.",
        ["FirstRun.CameraHeader"] = "Kamera seçimi",
        ["FirstRun.EnrollHeader"] = "Sahib istifadəçini qeydiyyatdan keçirin",
        ["FirstRun.DoneHeader"] = "Hazırdır",
        ["FirstRun.DoneBody"] =
            "Qoruma aktivləşdirilə bilər. Kilid açıldıqdan sonra kompüterə giriş üçün həmişə "
            + "Windows-un öz parolu, PIN-i və ya Windows Hello istifadə olunur.",
        ["FirstRun.Next"] = "Növbəti",
        ["FirstRun.Back"] = "Geri",
        ["FirstRun.Start"] = "Başlayaq",
        ["FirstRun.Finish"] = "Bitir",
        ["FirstRun.EnableProtection"] = "Qoruma dərhal aktivləşsin",
        ["FirstRun.StepFormat"] = "Addım {0} / {1}",
        ["FirstRun.FlowCamera"] = "Kamera",
        ["FirstRun.FlowIdentity"] = "Kimlik yoxlaması",
        ["FirstRun.FlowProtection"] = "Qoruma",
        ["FirstRun.ExitTitle"] = "Quraşdırmanı dayandırmaq?",
        ["FirstRun.ExitMessage"] =
            "PelneDex hələ aktiv deyil. İlkin quraşdırmanı tamamlamadan çıxsanız, kompüteriniz "
            + "PelneDex tərəfindən qorunmayacaq.",
        ["FirstRun.ExitContinue"] = "Quraşdırmaya davam et",
        ["FirstRun.ExitConfirm"] = "Çıx",

        // ----- Settings ----------------------------------------------------
        ["Settings.General"] = "Ümumi",
        ["Settings.Language"] = "Dil",
        ["Settings.LanguageValue"] = "Azərbaycan dili (latın)",
        ["Settings.StartWithWindows"] = "Windows ilə birlikdə başlat",
        ["Settings.StartWithWindowsHint"] =
            "Proqram Windows-a daxil olduqda avtomatik işə düşür. Administrator hüququ tələb etmir.",
        ["Settings.Diagnostics"] = "Diaqnostika jurnalı",
        ["Settings.DiagnosticsHint"] =
            "Yalnız problem araşdırarkən açın. Biometrik məlumat heç vaxt jurnala yazılmır.",
        ["Settings.Snapshots"] = "Hadisə anında şəkil saxla",
        ["Settings.SnapshotsHint"] = "Bu funksiya hazırkı buraxılışda mövcud deyil.",
        ["Settings.DataManagement"] = "Məlumatların idarə edilməsi",
        ["Settings.RetentionHint"] =
            "Bu müddətdən köhnə hadisə qeydləri avtomatik silinir.",
        ["Settings.ResetEvents"] = "Hadisə tarixçəsini təmizlə",
        ["Settings.OpenDataFolder"] = "Məlumat qovluğunu aç",
        ["Settings.OpenDataFolderHint"] =
            "PelneDex-un lokal tətbiq məlumatlarının saxlanıldığı qovluğu açır.",
        ["Settings.Save"] = "Yadda saxla",

        // ----- About -------------------------------------------------------
        ["About.Version"] = "Versiya",
        ["About.Stage"] = "İnkişaf buraxılışı",
        ["About.IntegrityVerified"] = "Tanıma modelləri yoxlanışdan keçib.",
        ["About.Models"] = "İstifadə olunan modellər",
        ["About.ModelComponent"] = "Komponent",
        ["About.ModelName"] = "Model",
        ["About.ModelVersion"] = "Versiya",
        ["About.ModelLicense"] = "Lisenziya",
        ["About.Component.FaceDetection"] = "Üz aşkarlanması",
        ["About.Component.FaceEmbedding"] = "Üz tanınması",
        ["About.Component.PassiveLiveness"] = "Canlılıq yoxlaması",
        ["About.Assurance"] = "Təhlükəsizlik zəmanətinin hüdudları",
        ["About.AssuranceBody"] =
            "Adi RGB kamera ilə passiv canlılıq yoxlaması çap olunmuş şəkil və sadə ekran "
            + "təkrarına qarşı qorunma verir, lakin yüksək keyfiyyətli video təkrarı, maska və "
            + "ya süni yaradılmış video qarşısında zəmanət vermir. Bu proqram Windows "
            + "təhlükəsizliyini tamamlayır, əvəz etmir.",
        ["About.Recovery"] = "Bərpa yolu",
        ["About.RecoveryBody"] =
            "Üz tanıma işləməsə belə kompüterə həmişə Windows parolu, PIN və ya Windows Hello "
            + "ilə daxil ola bilərsiniz. Bu proqram Windows girişini heç vaxt əvəz etmir.",

        // ----- Tray --------------------------------------------------------
        ["Tray.Open"] = "Aç",
        ["Tray.Pause"] = "Qorumanı dayandır",
        ["Tray.Resume"] = "Qorumanı başlat",
        ["Tray.Exit"] = "Çıxış",
        ["Tray.ExitConfirmTitle"] = "Proqramdan çıxmaq?",
        ["Tray.ExitConfirm"] =
            "Çıxsanız kompüteriniz artıq PelneDex tərəfindən qorunmayacaq.",
        ["Tray.ExitContinue"] = "Açıq saxla",
        ["Tray.ExitAccept"] = "Çıx",

        // ----- Common ------------------------------------------------------
        ["Common.Ok"] = "Oldu",
        ["Common.Cancel"] = "Ləğv et",
        ["Common.Close"] = "Bağla",
        ["Common.Warning"] = "Xəbərdarlıq",
        ["Common.Error"] = "Xəta",
        ["Common.Never"] = "Limitsiz",
        ["Common.None"] = "—",

        // ----- Health items (dashboard) -----------------------------------
        ["Health.ModelIntegrityFailed"] = "Tanıma modelləri yoxlanışdan keçmədi.",
        ["Health.ConfigurationCorrupted"] = "Konfiqurasiya faylı oxunmadı.",
        ["Health.TemplatesDegraded"] = "Bəzi biometrik şablonlar oxunmadı.",
        ["Health.NoOwner"] = "Sahib istifadəçi qeydiyyatdan keçməyib.",
        ["Health.NoCamera"] = "Kamera seçilməyib.",

        // ----- Owner gate --------------------------------------------------
        ["OwnerGate.Header"] = "Sahib təsdiqi tələb olunur",
        ["OwnerGate.Action.StopProtection"] =
            "Qorumanı dayandırmaq üçün sahib olduğunuzu təsdiqləyin.",
        ["OwnerGate.Action.ExitApplication"] =
            "Proqramdan çıxmaq üçün sahib olduğunuzu təsdiqləyin.",
        ["OwnerGate.Action.ChangeSecuritySettings"] =
            "Təhlükəsizlik parametrlərini dəyişmək üçün sahib olduğunuzu təsdiqləyin.",
        ["OwnerGate.Action.ManageUsers"] =
            "İstifadəçiləri idarə etmək üçün sahib olduğunuzu təsdiqləyin.",
        ["OwnerGate.Action.ChangeSystemSettings"] =
            "Sistem parametrlərini dəyişmək üçün sahib olduğunuzu təsdiqləyin.",
        ["OwnerGate.Action.ChangeOwnerGuard"] =
            "Sahib qorumasını dəyişmək üçün əvvəlcə sahib olduğunuzu təsdiqləyin.",
        ["OwnerGate.PassphraseLabel"] = "Sahib şifrəsi",
        ["OwnerGate.Confirm"] = "Təsdiqlə",
        ["OwnerGate.Cancel"] = "Ləğv et",
        ["OwnerGate.FaceSearching"] = "Üz axtarılır — kameraya baxın",
        ["OwnerGate.FaceVerified"] = "Sahib tanındı",
        ["OwnerGate.FaceNotOwner"] = "Bu üz sahib deyil",
        ["OwnerGate.FaceMultiple"] = "Kadrda birdən çox üz var",
        ["OwnerGate.FaceSpoof"] = "Saxta üz şübhəsi (şəkil/video)",
        ["OwnerGate.FaceLowQuality"] = "Üz aydın görünmür, işığı və mövqeyi düzəldin",
        ["OwnerGate.FaceCameraUnavailable"] = "Kamera əlçatan deyil",
        ["OwnerGate.FaceNoTemplate"] = "Sahibin üz şablonu yoxdur",
        ["OwnerGate.NeedFace"] = "Əvvəlcə üzünüz təsdiqlənməlidir.",
        ["OwnerGate.NeedPassphrase"] = "Şifrəni daxil edin.",
        ["OwnerGate.WrongPassphrase"] = "Şifrə yanlışdır.",
        ["OwnerGate.LockedOut"] = "Çox səhv cəhd. {0} saniyə gözləyin.",
        ["OwnerGate.CameraRequiredButUnavailable"] =
            "Təsdiq üçün kamera lazımdır, amma əlçatan deyil.",

        // ----- Owner guard settings ----------------------------------------
        ["OwnerGuard.SetPassphraseTitle"] = "Sahib şifrəsi",
        ["OwnerGuard.NewPassphrase"] = "Yeni şifrə",
        ["OwnerGuard.RepeatPassphrase"] = "Şifrəni təkrarlayın",
        ["OwnerGuard.PassphraseHint"] =
            "Ən azı {0} simvol. Bu şifrəni yalnız siz bilməlisiniz.",
        ["OwnerGuard.SavePassphrase"] = "Şifrəni yadda saxla",
        ["OwnerGuard.PassphraseTooShort"] = "Şifrə ən azı {0} simvol olmalıdır.",
        ["OwnerGuard.PassphraseMismatch"] = "Şifrələr uyğun gəlmir.",
        ["Security.OwnerGuard"] = "Sahib qoruması",
        ["Security.OwnerGuardHint"] =
            "Sahib təsdiqi olmadan qorumanı dayandırmaq, proqramı bağlamaq və ya parametrləri dəyişmək mümkün deyil.",
        ["Security.GuardMode"] = "Təsdiq üsulu",
        ["Security.GuardMode.FaceAndPassphrase"] = "Üz və şifrə (ən güclü)",
        ["Security.GuardMode.FaceOnly"] = "Yalnız üz",
        ["Security.GuardMode.PassphraseOnly"] = "Yalnız şifrə",
        ["Security.GuardCameraFallback"] = "Kamera işləmədikdə şifrə ilə keçməyə icazə ver",
        ["Security.GuardCameraFallbackHint"] =
            "Söndürülsə, kamera əlçatan olmadıqda təsdiq tamamilə mümkün olmur. Şifrə yalnız sizə məlum olduğundan bunu açıq saxlamaq təhlükəsizdir.",
        ["Security.SetPassphrase"] = "Şifrə təyin et",
        ["Security.ChangePassphrase"] = "Şifrəni dəyiş",
        ["Security.RemovePassphrase"] = "Şifrəni sil",
        ["Security.GuardSave"] = "Sahib qorumasını yadda saxla",
        ["Security.GuardSaved"] = "Sahib qoruması yeniləndi.",
        ["Security.PassphraseSaved"] = "Şifrə təyin olundu.",
        ["Security.PassphraseRemoved"] = "Şifrə silindi.",
        ["Security.GuardNoOwner"] = "Sahib qoruması sahib qeydiyyatdan keçdikdən sonra aktivləşir.",
        ["Security.GuardStatusActive"] = "Sahib qoruması aktivdir. Cari üsul: {0}.",
        ["Security.GuardStatusTampered"] = "Sahib qoruması faylı dəyişdirilib — ən güclü rejim məcburi tətbiq olunur. Yenidən yadda saxlayın.",

        ["Security.GestureGrace"] = "Sahib jesti ilə güzəşt vaxtı",
        ["Security.GestureGraceHint"] =
            "Sahib kameraya barmaqla rəqəm göstərəndə (məs. 2 barmaq = 2 dəqiqə, iki əldə 7 = 7 dəqiqə) kompüter həmin müddət kilidlənmir. Naməlum şəxs görünsə güzəşt dərhal bitir və kilidlənir. Yalnız sahib üçün işləyir.",
        ["Security.GestureMaxMinutes"] = "Maksimum güzəşt müddəti",
        ["Dashboard.GraceActive"] = "Sahib jesti aktiv: {0} barmaq — kompüter təxminən {1} dəqiqə açıq qalacaq. Naməlum şəxs görünsə dərhal kilidlənəcək.",
        ["Dashboard.CancelGrace"] = "Güzəşti dayandır",

        // ----- Status notch ------------------------------------------------
        ["Notch.Recognized"] = "Tanındı",
        ["Notch.Unknown"] = "Naməlum şəxs",
        ["Notch.Spoof"] = "Saxta üz",
        ["Notch.Waiting"] = "Gözlənilir",
        ["Notch.Checking"] = "Yoxlanılır",
        ["Notch.Starting"] = "Başlayır",
        ["Notch.NoCamera"] = "Kamera yoxdur",
        ["Notch.Locked"] = "Kilidli",
        ["Notch.Suspended"] = "Yuxu rejimi",
        ["Notch.Error"] = "Xəta",
        ["Notch.Inactive"] = "Qoruma deaktiv",
        ["Notch.Grace"] = "Açıq · {0} barmaq",
    };
}
