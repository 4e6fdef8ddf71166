
CREATE TABLE [dbo].[Réseau] (
    [Réseau] [int] NOT NULL,
    [Libellé] [nvarchar](255) NULL,
    [Type] [int] NOT NULL DEFAULT 0,
    [Argument] [nvarchar](255) NULL,
    [Poste] [int] NOT NULL DEFAULT 0,
    [Période] [int] NOT NULL DEFAULT 0,
    [DateConnexion] [datetime] NULL,
    [DemandeConnexion] [bit] NOT NULL DEFAULT 0,
    [StatutModem] [int] NOT NULL DEFAULT 0,
    [DroitCollecteDistante] [bit] NOT NULL DEFAULT 0,
    [EtatDG] [int] NOT NULL DEFAULT 0,
    [ParamsModem] [int] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_Réseau] PRIMARY KEY ([Réseau])
);
GO

CREATE TABLE [dbo].[Centrale] (
    [Centrale] [int] NOT NULL,
    [Libellé] [nvarchar](255) NULL,
    [Réseau] [int] NOT NULL DEFAULT 0,
    [Adresse] [int] NOT NULL DEFAULT 0,
    [TypeCentrale] [int] NOT NULL DEFAULT 0,
    [Version] [int] NOT NULL DEFAULT 0,
    [NuméroSérie] [int] NOT NULL DEFAULT 0,
    [APB] [int] NOT NULL DEFAULT 0,
    [ATB] [int] NOT NULL DEFAULT 0,
    [TypeLecteur] [int] NOT NULL DEFAULT 0,
    [ProchainEvt] [int] NOT NULL DEFAULT 0,
    [ImageActuelle] [ntext] NULL,
    [Modif] [bit] NOT NULL DEFAULT 0,
    [MotPasse] [nvarchar](255) NULL,
    [EffractionBoitier] [int] NOT NULL DEFAULT 0,
    [TestAlimentation] [int] NOT NULL DEFAULT 0,
    [NombreBit] [int] NOT NULL DEFAULT 0,
    [IndexBitDebutCodeSite] [int] NOT NULL DEFAULT 0,
    [IndexBitFinCodeSite] [int] NOT NULL DEFAULT 0,
    [IndexBitDebutNumeroBadge] [int] NOT NULL DEFAULT 0,
    [IndexBitFinNumeroBadge] [int] NOT NULL DEFAULT 0,
    [Parite] [int] NOT NULL DEFAULT 0,
    [IndexBitParite1] [int] NOT NULL DEFAULT 0,
    [IndexBitParite2] [int] NOT NULL DEFAULT 0,
    [PrefixeAuto] [int] NOT NULL DEFAULT 0,
    [IndexDebutCodeDistributeur] [int] NOT NULL DEFAULT 0,
    [IndexFinCodeDistributeur] [int] NOT NULL DEFAULT 0,
    [IndexBitDébutParité1] [int] NOT NULL DEFAULT 0,
    [IndexBitFinParité1] [int] NOT NULL DEFAULT 0,
    [IndexBitDébutParité2] [int] NOT NULL DEFAULT 0,
    [IndexBitFinParité2] [int] NOT NULL DEFAULT 0,
    [FichierFlash] [nvarchar](255) NULL,
    [ModeGestionMémoire] [int] NOT NULL DEFAULT 0,
    [EstUnLecteur] [bit] NOT NULL DEFAULT 0,
    [DélaiMessageClignotant] [int] NOT NULL DEFAULT 0,
    [NombreMessageClignotant] [int] NOT NULL DEFAULT 0,
    [VitesseMessageDefilant] [int] NOT NULL DEFAULT 0,
    [ImageSPI] [ntext] NULL,
    [ModifSPI] [bit] NOT NULL DEFAULT 0,
    [RazApb] [bit] NOT NULL DEFAULT 0,
    [DélaiTransit] [int] NOT NULL DEFAULT 0,
    [PlageFonctionnementSas] [int] NOT NULL DEFAULT 0,
    [TempoSas] [int] NOT NULL DEFAULT 0,
    [ModeHeureEteHiver] [bit] NOT NULL DEFAULT 0,
    [NumLecteur1] [int] NOT NULL DEFAULT 0,
    [NumLecteur2] [int] NOT NULL DEFAULT 0,
    [TypeRacoord] [int] NOT NULL DEFAULT 0,
    [prochainEvtJB] [int] NOT NULL DEFAULT 0,
    [CompteurCommande] [int] NOT NULL DEFAULT 0,
    [IndexBitDebutBitSpeciaux] [int] NOT NULL DEFAULT 0,
    [IndexBitFinBitSpeciaux] [int] NOT NULL DEFAULT 0,
    [TypeBitSpeciaux] [int] NOT NULL DEFAULT 0,
    [NuméroSérieBioFX] [int] NOT NULL DEFAULT 0,
    [NiveauAlerte] [int] NOT NULL DEFAULT 0,
    [CompteurEmpreinte] [int] NOT NULL DEFAULT 0,
    [TempoSECUR] [int] NOT NULL DEFAULT 0,
    [TempoSENS] [int] NOT NULL DEFAULT 0,
    [AdresseLecteur] [int] NOT NULL DEFAULT 0,
    [MessageLecteur] [int] NOT NULL DEFAULT 0,
    [AncienNbEvtCent] [int] NOT NULL DEFAULT 0,
    [AncienNbEvtCJB] [int] NOT NULL DEFAULT 0,
    [EtatCentrale] [int] NOT NULL DEFAULT 0,
    [activeConnexion] [bit] NOT NULL DEFAULT 0,
    [TempoSENS2] [int] NOT NULL DEFAULT 0,
    [NbreEnrolement] [int] NOT NULL DEFAULT 0,
    [AdresseImmat] [nvarchar](255) NULL,
    [AdresseInterface] [nvarchar](255) NULL,
    [EstUnLecteurNPP] [bit] NOT NULL DEFAULT 0,
    [NumLecteur3] [int] NULL,
    [NumLecteur4] [int] NULL,
    [DureValidationBadge] [int] NULL,
    [ratio] [int] NOT NULL DEFAULT 0,
    [TESTCartes] [nvarchar](255) NULL,
    [AttendImage] [bit] NOT NULL DEFAULT 0,
    [DemandeCréationImage] [bit] NOT NULL DEFAULT 0,
    [CapacitéMémoireDépassée] [bit] NOT NULL DEFAULT 0,
    [DemandeUpgrade] [bit] NOT NULL DEFAULT 0,
    [TypeProgrammation] [int] NOT NULL DEFAULT 0,
    [StatutProgrammation] [int] NOT NULL DEFAULT 0,
    [RessourceC4PlusFx] [int] NOT NULL DEFAULT 0,
    [SortiesCollecteur] [int] NOT NULL DEFAULT 0,
    [CodeRefus] [int] NOT NULL DEFAULT 0,
    [BuzzerBioVein] [bit] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_Centrale] PRIMARY KEY ([Centrale])
);
GO

CREATE TABLE [dbo].[Lecteur] (
    [Lecteur] [int] NOT NULL,
    [Centrale] [int] NOT NULL DEFAULT 0,
    [Position] [int] NOT NULL DEFAULT 0,
    [Libellé] [nvarchar](255) NULL,
    [ModeAPB] [int] NOT NULL DEFAULT 0,
    [PlageAccèsLibre] [int] NOT NULL DEFAULT 0,
    [PlageCode] [int] NOT NULL DEFAULT 0,
    [RessCG] [int] NOT NULL DEFAULT 0,
    [TempoCG] [int] NOT NULL DEFAULT 0,
    [RessBP] [int] NOT NULL DEFAULT 0,
    [RessCP] [int] NOT NULL DEFAULT 0,
    [TempoCP] [int] NOT NULL DEFAULT 0,
    [RessDV] [int] NOT NULL DEFAULT 0,
    [RessVP] [int] NOT NULL DEFAULT 0,
    [RessPB] [int] NOT NULL DEFAULT 0,
    [TempoPB] [int] NOT NULL DEFAULT 0,
    [RessAA] [int] NOT NULL DEFAULT 0,
    [TempoAA] [int] NOT NULL DEFAULT 0,
    [Télécommande] [int] NOT NULL DEFAULT 0,
    [TempoCarteIO] [int] NOT NULL DEFAULT 0,
    [EstUnClavier] [bit] NOT NULL DEFAULT 0,
    [RessourceDigicode] [int] NOT NULL DEFAULT 0,
    [AutoriserBadgeSansCode] [bit] NOT NULL DEFAULT 0,
    [AutoriseComptage] [bit] NOT NULL DEFAULT 0,
    [ReagitPassage] [bit] NOT NULL DEFAULT 0,
    [Société] [nvarchar](255) NULL,
    [ExigeEmpreinte] [bit] NOT NULL DEFAULT 0,
    [PlageEmpreinte] [int] NOT NULL DEFAULT 0,
    [AutoriseSansEmpreinte] [bit] NOT NULL DEFAULT 0,
    [ControleCG] [bit] NOT NULL DEFAULT 0,
    [DélaiSaisie] [int] NOT NULL DEFAULT 0,
    [DélaiBlocage] [int] NOT NULL DEFAULT 0,
    [NombreEssais] [int] NOT NULL DEFAULT 0,
    [Code] [nvarchar](255) NULL,
    [VolumeBuzzer] [int] NOT NULL DEFAULT 0,
    [Eclairage] [int] NOT NULL DEFAULT 0,
    [EffractionLecteur] [int] NOT NULL DEFAULT 0,
    [DélaiSaisieTouche] [int] NOT NULL DEFAULT 0,
    [TestGroupe] [bit] NOT NULL DEFAULT 0,
    [EntryProx] [bit] NOT NULL DEFAULT 0,
    [PlageClavierIntegrer] [int] NOT NULL DEFAULT 0,
    [TestPlage] [bit] NOT NULL DEFAULT 0,
    [PlageCode2] [int] NOT NULL DEFAULT 0,
    [NuméroSérieBioFX] [int] NOT NULL DEFAULT 0,
    [FichierFlash] [nvarchar](255) NULL,
    [CodeSérie] [nvarchar](255) NULL,
    [TempoSENS] [int] NOT NULL DEFAULT 0,
    [TempoSECUR] [int] NOT NULL DEFAULT 0,
    [PlageAccompagnateur] [int] NOT NULL DEFAULT 0,
    [TempoAccompagnateur] [int] NOT NULL DEFAULT 0,
    [CodeCommun] [nvarchar](255) NULL,
    [EmprientSeule] [bit] NOT NULL DEFAULT 0,
    [TempoSENS2] [int] NOT NULL DEFAULT 0,
    [NbreEnrolement] [int] NOT NULL DEFAULT 0,
    [ExigeRaccordement] [bit] NOT NULL DEFAULT 0,
    [EstUnLecteurNPP] [bit] NOT NULL DEFAULT 0,
    [DelaiCodeNPP] [int] NOT NULL DEFAULT 0,
    [ValidationBadge] [bit] NOT NULL DEFAULT 0,
    [ModeTesteCycleAPB] [bit] NOT NULL DEFAULT 0,
    [StatutProgrammation] [int] NOT NULL DEFAULT 0,
    [ratio] [int] NOT NULL DEFAULT 0,
    [SortiesCollecteur] [int] NOT NULL DEFAULT 0,
    [CodeRefus] [int] NOT NULL DEFAULT 0,
    [BuzzerBioVein] [bit] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_Lecteur] PRIMARY KEY ([Lecteur])
);
GO

CREATE TABLE [dbo].[TypeLecteurCentrale] (
    [TypeLecteurCentrale] [int] NOT NULL,
    [TypeLecteur] [int] NOT NULL DEFAULT 0,
    [Position] [int] NOT NULL DEFAULT 0,
    [Centrale] [int] NOT NULL DEFAULT 0,
    [TypeCentrale] [int] NOT NULL DEFAULT 0,
    [Decimal] [bit] NOT NULL DEFAULT 0,
    [NombreBit] [int] NOT NULL DEFAULT 0,
    [IndexBitDebutCodeSite] [int] NOT NULL DEFAULT 0,
    [IndexBitFinCodeSite] [int] NOT NULL DEFAULT 0,
    [IndexBitDebutNumeroBadge] [int] NOT NULL DEFAULT 0,
    [IndexBitFinNumeroBadge] [int] NOT NULL DEFAULT 0,
    [Parite] [int] NOT NULL DEFAULT 0,
    [IndexBitParite1] [int] NOT NULL DEFAULT 0,
    [IndexBitParite2] [int] NOT NULL DEFAULT 0,
    [IndexDebutCodeDistributeur] [int] NOT NULL DEFAULT 0,
    [IndexFinCodeDistributeur] [int] NOT NULL DEFAULT 0,
    [IndexBitDébutParité1] [int] NOT NULL DEFAULT 0,
    [IndexBitFinParité1] [int] NOT NULL DEFAULT 0,
    [IndexBitDébutParité2] [int] NOT NULL DEFAULT 0,
    [IndexBitFinParité2] [int] NOT NULL DEFAULT 0,
    [NumLecteur1] [int] NOT NULL DEFAULT 0,
    [NumLecteur2] [int] NOT NULL DEFAULT 0,
    [ModeInitLecteur1] [int] NOT NULL DEFAULT 0,
    [ModeInitLecteur2] [int] NOT NULL DEFAULT 0,
    [IndexBitDebutBitSpeciaux] [int] NOT NULL DEFAULT 0,
    [IndexBitFinBitSpeciaux] [int] NOT NULL DEFAULT 0,
    [TypeBitSpeciaux] [int] NOT NULL DEFAULT 0,
    [NuméroSérieBioFX] [int] NOT NULL DEFAULT 0,
    [TempoSECUR] [int] NOT NULL DEFAULT 0,
    [TempoSENS] [int] NOT NULL DEFAULT 0,
    [AdresseLecteur] [int] NOT NULL DEFAULT 0,
    [MessageLecteur] [int] NOT NULL DEFAULT 0,
    [LecteurEnroleur] [bit] NOT NULL DEFAULT 0,
    [TempoSENS2] [int] NOT NULL DEFAULT 0,
    [NbreEnrolement] [int] NOT NULL DEFAULT 0,
    [AdresseImmat] [nvarchar](255) NULL,
    [AdresseInterface] [nvarchar](255) NULL,
    [NumLecteur3] [int] NULL,
    [NumLecteur4] [int] NULL,
    [DureValidationBadge] [int] NULL,
    [SortiesCollecteur] [int] NOT NULL DEFAULT 0,
    [CodeRefus] [int] NOT NULL DEFAULT 0,
    [BuzzerBioVein] [bit] NOT NULL DEFAULT 0,
    [EffractionBioVein] [bit] NOT NULL DEFAULT 0,
    [ArrachementBioVein] [bit] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_TypeLecteurCentrale] PRIMARY KEY ([TypeLecteurCentrale])
);
GO

CREATE TABLE [dbo].[CarteIO] (
    [CarteIO] [int] NOT NULL,
    [Libellé] [nvarchar](255) NULL,
    [Mode] [int] NOT NULL DEFAULT 0,
    [Centrale] [int] NOT NULL DEFAULT 0,
    [Adresse] [int] NOT NULL DEFAULT 0,
    [Lecteur] [int] NOT NULL DEFAULT 0,
    [R1] [nvarchar](255) NULL,
    [R2] [nvarchar](255) NULL,
    [R3] [nvarchar](255) NULL,
    [R4] [nvarchar](255) NULL,
    [R5] [nvarchar](255) NULL,
    [R6] [nvarchar](255) NULL,
    [R7] [nvarchar](255) NULL,
    [R8] [nvarchar](255) NULL,
    [R9] [nvarchar](255) NULL,
    [R10] [nvarchar](255) NULL,
    [Société] [nvarchar](255) NULL,
    [FichierFlash] [nvarchar](255) NULL,
    [ratio] [int] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_CarteIO] PRIMARY KEY ([CarteIO])
);
GO

CREATE TABLE [dbo].[CarteEntrées] (
    [CarteEntrées] [int] NOT NULL,
    [Libellé] [nvarchar](255) NULL,
    [Adresse] [int] NOT NULL DEFAULT 0,
    [Centrale] [int] NOT NULL DEFAULT 0,
    [E1] [nvarchar](255) NULL,
    [E2] [nvarchar](255) NULL,
    [E3] [nvarchar](255) NULL,
    [E4] [nvarchar](255) NULL,
    [E5] [nvarchar](255) NULL,
    [E6] [nvarchar](255) NULL,
    [E7] [nvarchar](255) NULL,
    [E8] [nvarchar](255) NULL,
    [E9] [nvarchar](255) NULL,
    [E10] [nvarchar](255) NULL,
    [Société] [nvarchar](255) NULL,
    [FichierFlash] [nvarchar](255) NULL,
    [ratio] [int] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_CarteEntrées] PRIMARY KEY ([CarteEntrées])
);
GO

CREATE TABLE [dbo].[PoolEntrées] (
    [PoolEntrées] [int] NOT NULL DEFAULT 0,
    [Centrale] [int] NOT NULL DEFAULT 0,
    [Libellé] [nvarchar](255) NULL,
    [Sorties] [nvarchar](255) NULL,
    [Active] [bit] NOT NULL DEFAULT 0,
    [Société] [nvarchar](255) NULL,
    [EtatEntrées] [nvarchar](255) NULL,
    [Adresse] [int] NOT NULL DEFAULT 0,
    [ActiveInactive] [int] NOT NULL DEFAULT 0
);
GO

CREATE TABLE [dbo].[PoolSorties] (
    [PoolSorties] [int] NOT NULL DEFAULT 0,
    [Centrale] [int] NOT NULL DEFAULT 0,
    [Libellé] [nvarchar](255) NULL,
    [Sorties] [nvarchar](255) NULL,
    [Société] [nvarchar](255) NULL,
    [Active] [bit] NOT NULL DEFAULT 0,
    [Adresse] [int] NOT NULL DEFAULT 0,
    [Lecteur] [int] NOT NULL DEFAULT 0
);
GO

CREATE TABLE [dbo].[CentraleCodeSite] (
    [Centrale] [int] NOT NULL DEFAULT 0,
    [CodeSite] [int] NOT NULL DEFAULT 0
);
GO

CREATE TABLE [dbo].[CentraleBadge] (
    [Centrale] [int] NOT NULL DEFAULT 0,
    [Badge] [int] NOT NULL DEFAULT 0,
    [Slot1] [int] NOT NULL DEFAULT 0,
    [Slot2] [int] NOT NULL DEFAULT 0
);
GO

CREATE TABLE [dbo].[Message] (
    [Message] [int] NOT NULL DEFAULT 0,
    [Centrale] [int] NOT NULL DEFAULT 0,
    [Ligne1] [nvarchar](255) NULL,
    [Ligne2] [nvarchar](255) NULL,
    [Objet] [nvarchar](255) NULL
);
GO

CREATE TABLE [dbo].[MessageC1P2FX] (
    [Message] [int] NOT NULL DEFAULT 0,
    [Centrale] [int] NOT NULL DEFAULT 0,
    [Ligne1] [nvarchar](255) NULL,
    [Ligne2] [nvarchar](255) NULL,
    [Objet] [nvarchar](255) NULL
);
GO

CREATE TABLE [dbo].[DelaiTransit] (
    [Lecteur1] [int] NOT NULL DEFAULT 0,
    [Lecteur2] [int] NOT NULL DEFAULT 0,
    [Delai] [int] NOT NULL DEFAULT 0
);
GO

CREATE TABLE [dbo].[ModeleCarteAscenseur] (
    [ModeleCarteAscenseur] [int] NOT NULL,
    [Libellé] [nvarchar](255) NULL,
    [CarteIO] [int] NOT NULL DEFAULT 0,
    [CodeSortie] [nvarchar](255) NULL,
    [Société] [nvarchar](255) NULL,
    [Groupe] [int] NOT NULL DEFAULT 0,
    [Lecteur] [int] NOT NULL DEFAULT 0,
    [TempoCarte] [int] NOT NULL DEFAULT 0,
    [Centrale] [int] NOT NULL DEFAULT 0,
    [PoolSorties] [int] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_ModeleCarteAscenseur] PRIMARY KEY ([ModeleCarteAscenseur])
);
GO

CREATE TABLE [dbo].[Compteur] (
    [Compteur] [int] NOT NULL,
    [Libellé] [nvarchar](255) NULL,
    [Centrale] [int] NOT NULL DEFAULT 0,
    [Valeurs] [int] NOT NULL DEFAULT 0,
    [Position] [int] NOT NULL DEFAULT 0,
    [Société] [nvarchar](255) NULL,
    [Modifier] [bit] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_Compteur] PRIMARY KEY ([Compteur])
);
GO

CREATE TABLE [dbo].[CompteurGlobal] (
    [CompteurGlobal] [int] NOT NULL,
    [Libellé] [nvarchar](255) NULL,
    [Valeur] [int] NOT NULL DEFAULT 0,
    [Société] [nvarchar](255) NULL,
    CONSTRAINT [PK_CompteurGlobal] PRIMARY KEY ([CompteurGlobal])
);
GO

CREATE TABLE [dbo].[Badge] (
    [Série] [int] NOT NULL DEFAULT 0,
    [IndexSérie] [int] NOT NULL DEFAULT 0,
    [TypeSérie] [int] NOT NULL DEFAULT 0,
    [Badge] [int] NOT NULL,
    [Statut] [int] NOT NULL DEFAULT 0,
    [Groupe] [int] NOT NULL DEFAULT 0,
    [PlageAccès] [int] NOT NULL DEFAULT 0,
    [DébutHValidité] [nvarchar](255) NULL,
    [DébutValidité] [datetime] NULL,
    [FinHValidité] [nvarchar](255) NULL,
    [FinValidité] [datetime] NULL,
    [StatutAPB] [int] NOT NULL DEFAULT 0,
    [ActivationAlarme] [bit] NOT NULL DEFAULT 0,
    [Nom] [nvarchar](255) NULL,
    [Prénom] [nvarchar](255) NULL,
    [Supprimé] [bit] NOT NULL DEFAULT 0,
    [Code] [int] NOT NULL DEFAULT 0,
    [Société] [nvarchar](255) NULL,
    [DernierLecteur] [int] NOT NULL DEFAULT 0,
    [PassagesRestant] [int] NOT NULL DEFAULT 0,
    [Empreinte1] [ntext] NULL,
    [Empreinte2] [ntext] NULL,
    [DoigtEmpreinte1] [int] NOT NULL DEFAULT 0,
    [DoigtEmpreinte2] [int] NOT NULL DEFAULT 0,
    [NuméroSérie] [nvarchar](255) NULL,
    [Attribué] [bit] NOT NULL DEFAULT 0,
    [Encodé] [bit] NOT NULL DEFAULT 0,
    [EmpreinteAlarme] [bit] NOT NULL DEFAULT 0,
    [Adresse] [int] NOT NULL DEFAULT 0,
    [CodeEmpreinte] [int] NOT NULL DEFAULT 0,
    [AdresseEmp1] [int] NOT NULL DEFAULT 0,
    [AdresseEmp2] [int] NOT NULL DEFAULT 0,
    [RazApb] [bit] NOT NULL DEFAULT 0,
    [BadgeRazApb] [bit] NOT NULL DEFAULT 0,
    [DateDernierPassage] [datetime] NULL,
    [NonAffiche] [bit] NOT NULL DEFAULT 0,
    [codeSeul] [int] NOT NULL DEFAULT 0,
    [EmpreinteC1P2FX] [ntext] NULL,
    [ModifBadge] [bit] NOT NULL DEFAULT 0,
    [Accompagnateur] [int] NOT NULL DEFAULT 0,
    [PlageHoraireCarteC1P2FX] [int] NOT NULL DEFAULT 0,
    [IndicePerte] [int] NOT NULL DEFAULT 0,
    [NuméroSérieBadgeFX] [nvarchar](255) NULL,
    [DateCréeation] [datetime] NULL,
    [DateModification] [datetime] NULL,
    [NomAcrée] [nvarchar](255) NULL,
    [NomAModifier] [nvarchar](255) NULL,
    [CompteurPassage] [int] NOT NULL DEFAULT 0,
    [ActiveAffichage] [bit] NOT NULL DEFAULT 0,
    [ImmatBadge] [nvarchar](255) NULL,
    [IndexBadgeBio] [int] NOT NULL DEFAULT 0,
    [EmpreinteBioVein1] [ntext] NULL,
    [EmpreinteBioVein2] [ntext] NULL,
    CONSTRAINT [PK_Badge] PRIMARY KEY ([Badge])
);
GO

CREATE TABLE [dbo].[Groupe] (
    [Groupe] [int] NOT NULL,
    [Libellé] [nvarchar](255) NULL,
    [Interdit] [bit] NOT NULL DEFAULT 0,
    [Société] [nvarchar](255) NULL,
    [RazApb] [bit] NOT NULL DEFAULT 0,
    [Interdittrasite] [bit] NOT NULL DEFAULT 0,
    [Maximum] [int] NOT NULL DEFAULT 0,
    [Compteur] [int] NOT NULL DEFAULT 0,
    [MaxCompteur] [int] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_Groupe] PRIMARY KEY ([Groupe])
);
GO

CREATE TABLE [dbo].[GroupePlageLecteur] (
    [Lecteur] [int] NOT NULL DEFAULT 0,
    [Groupe] [int] NOT NULL DEFAULT 0,
    [PlageHoraire] [int] NOT NULL DEFAULT 0
);
GO

CREATE TABLE [dbo].[GroupeCarteIO] (
    [Groupe] [int] NOT NULL DEFAULT 0,
    [CarteIO] [int] NOT NULL DEFAULT 0,
    [Lecteur] [int] NOT NULL DEFAULT 0,
    [CodeSortie] [nvarchar](255) NULL,
    [Tempo] [int] NOT NULL DEFAULT 0,
    [PoolSorties] [int] NOT NULL DEFAULT 0
);
GO

CREATE TABLE [dbo].[BadgeLecteur] (
    [Badge] [int] NOT NULL DEFAULT 0,
    [Lecteur] [int] NOT NULL DEFAULT 0,
    [PlageHoraire] [int] NOT NULL DEFAULT 0
);
GO

CREATE TABLE [dbo].[ProfilBadge] (
    [ProfilBadge] [int] NOT NULL,
    [Badge] [int] NOT NULL DEFAULT 0,
    [Groupe] [int] NOT NULL DEFAULT 0,
    [Statut] [int] NOT NULL DEFAULT 0,
    [Plage] [int] NOT NULL DEFAULT 0,
    [IndexProfil] [int] NOT NULL DEFAULT 0,
    [Selecteur] [int] NOT NULL DEFAULT 0,
    [DateDébut] [datetime] NULL,
    [DateFin] [datetime] NULL,
    [Accompagnateur] [int] NOT NULL DEFAULT 0,
    [NiveauSecurite] [int] NOT NULL DEFAULT 0,
    [PlageHoraires] [int] NOT NULL DEFAULT 0,
    [PlageLecteur] [int] NOT NULL DEFAULT 0,
    [NiveauSecuriteMin] [int] NOT NULL DEFAULT 0,
    [AccompagnateurProfil] [int] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_ProfilBadge] PRIMARY KEY ([ProfilBadge])
);
GO

CREATE TABLE [dbo].[ProfilBadgeLecteur] (
    [ProfilBadge] [int] NOT NULL DEFAULT 0,
    [Lecteur] [int] NOT NULL DEFAULT 0,
    [PlageHoraire] [int] NOT NULL DEFAULT 0,
    [Badge] [int] NOT NULL DEFAULT 0,
    [IndexProfil] [int] NOT NULL DEFAULT 0
);
GO

CREATE TABLE [dbo].[ProfilLecteur] (
    [ProfilLecteur] [int] NOT NULL,
    [Libellé] [nvarchar](255) NULL,
    [Lecteur] [int] NOT NULL DEFAULT 0,
    [Position] [int] NOT NULL DEFAULT 0,
    [ModeAPB] [int] NOT NULL DEFAULT 0,
    [PlageAccesLibre] [int] NOT NULL DEFAULT 0,
    [TestNombrePassage] [bit] NOT NULL DEFAULT 0,
    [CompteNombrePassage] [bit] NOT NULL DEFAULT 0,
    [TestInterdictionGroupe] [bit] NOT NULL DEFAULT 0,
    [TestPlageBadge] [bit] NOT NULL DEFAULT 0,
    [TestAPB] [bit] NOT NULL DEFAULT 0,
    [GestionAccompagnateur] [int] NOT NULL DEFAULT 0,
    [TestValiditéGroupe] [bit] NOT NULL DEFAULT 0,
    [TestBadgeAlarme] [bit] NOT NULL DEFAULT 0,
    [AutoriseBadgeSansCode] [bit] NOT NULL DEFAULT 0,
    [TestDelaiTransit] [bit] NOT NULL DEFAULT 0,
    [TestStockPlaque] [bit] NOT NULL DEFAULT 0,
    [TestDateValidite] [bit] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_ProfilLecteur] PRIMARY KEY ([ProfilLecteur])
);
GO

CREATE TABLE [dbo].[Zone] (
    [Zone] [int] NOT NULL,
    [Libellé] [nvarchar](255) NULL,
    [Société] [nvarchar](255) NULL,
    [Occupation] [int] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_Zone] PRIMARY KEY ([Zone])
);
GO

CREATE TABLE [dbo].[ZoneLecteur] (
    [Zone] [int] NOT NULL DEFAULT 0,
    [Lecteur] [int] NOT NULL DEFAULT 0
);
GO

CREATE TABLE [dbo].[CommandeCom] (
    [CompteurCom] [int] IDENTITY(1,1) NOT NULL,
    [CodeOp] [int] NOT NULL DEFAULT 0,
    [Centrale] [int] NOT NULL DEFAULT 0,
    [Commande] [nvarchar](1000) NULL,
    CONSTRAINT [PK_CommandeCom] PRIMARY KEY ([CompteurCom])
);
GO

CREATE TABLE [dbo].[CommandeCentrale] (
    [IndexCommande] [int] IDENTITY(1,1) NOT NULL,
    [typeCommande] [int] NOT NULL DEFAULT 0,
    [Badge] [int] NOT NULL DEFAULT 0,
    [NombreBadge] [int] NOT NULL DEFAULT 0,
    [IndexBadge] [int] NULL DEFAULT 0,
    [Centrale] [int] NOT NULL DEFAULT 0,
    [Commande] [ntext] NULL,
    CONSTRAINT [PK_CommandeCentrale] PRIMARY KEY ([IndexCommande])
);
GO

CREATE TABLE [dbo].[AutoCommande] (
    [CompteurAuto] [int] IDENTITY(1,1) NOT NULL,
    [typeCommande] [int] NOT NULL DEFAULT 0,
    [IndexAuto] [int] NOT NULL DEFAULT 0,
    [Centrale] [int] NULL DEFAULT 0,
    [Etat] [int] NULL DEFAULT 0,
    [NumAuto] [int] NULL DEFAULT 0,
    [Commande] [nvarchar](1000) NULL,
    CONSTRAINT [PK_AutoCommande] PRIMARY KEY ([CompteurAuto])
);
GO

CREATE TABLE [dbo].[Automatisme] (
    [Automatisme] [int] NOT NULL,
    [Centrale] [int] NOT NULL DEFAULT 0,
    [IndexCentrale] [int] NOT NULL DEFAULT 0,
    [Libellé] [nvarchar](255) NULL,
    [Evt1] [int] NOT NULL DEFAULT 0,
    [Ressource1] [int] NOT NULL DEFAULT 0,
    [Evt2] [int] NOT NULL DEFAULT 0,
    [Ressource2] [int] NOT NULL DEFAULT 0,
    [Opération] [int] NOT NULL DEFAULT 0,
    [CodeAction] [int] NOT NULL DEFAULT 0,
    [RessourceAction] [int] NOT NULL DEFAULT 0,
    [TempoAction] [int] NOT NULL DEFAULT 0,
    [Chaine] [ntext] NULL,
    [ChaineAction] [ntext] NULL,
    [Société] [nvarchar](255) NULL,
    [Affiche] [bit] NOT NULL DEFAULT 0,
    [ChaineAction2] [ntext] NULL,
    [DésactiveAuto] [int] NOT NULL DEFAULT 0,
    [ChaineCAction2] [ntext] NULL,
    [Ressource3] [int] NOT NULL DEFAULT 0,
    [Ressource4] [int] NOT NULL DEFAULT 0,
    [Evt3] [int] NOT NULL DEFAULT 0,
    [Evt4] [int] NOT NULL DEFAULT 0,
    [EtatAuto] [int] NULL,
    CONSTRAINT [PK_Automatisme] PRIMARY KEY ([Automatisme])
);
GO

CREATE TABLE [dbo].[AutomatismeOnLine] (
    [AutomatismeOnLine] [int] NOT NULL,
    [Libellé] [nvarchar](255) NULL,
    [ChaineCondition] [ntext] NULL,
    [ChaineAction] [ntext] NULL,
    [Execution] [bit] NOT NULL DEFAULT 0,
    [Société] [nvarchar](255) NULL,
    [Affiche] [bit] NOT NULL DEFAULT 0,
    [ChaineActionContraire] [ntext] NULL,
    [ConsigneAction] [nvarchar](255) NULL,
    [ConsigneCAction] [nvarchar](255) NULL,
    CONSTRAINT [PK_AutomatismeOnLine] PRIMARY KEY ([AutomatismeOnLine])
);
GO

CREATE TABLE [dbo].[PlageAutom] (
    [PlageAutom] [int] NOT NULL,
    [Libellé] [nvarchar](255) NULL,
    [Type] [int] NOT NULL DEFAULT 0,
    [Lundi] [nvarchar](300) NULL,
    [Mardi] [nvarchar](300) NULL,
    [Mercredi] [nvarchar](300) NULL,
    [Jeudi] [nvarchar](300) NULL,
    [Vendredi] [nvarchar](300) NULL,
    [Samedi] [nvarchar](300) NULL,
    [Dimanche] [nvarchar](300) NULL,
    [Feriés] [nvarchar](300) NULL,
    [Société] [nvarchar](255) NULL,
    CONSTRAINT [PK_PlageAutom] PRIMARY KEY ([PlageAutom])
);
GO

CREATE TABLE [dbo].[PlageHoraire] (
    [PlageHoraire] [int] NOT NULL,
    [Lundi] [nvarchar](300) NULL,
    [Mardi] [nvarchar](300) NULL,
    [Mercredi] [nvarchar](300) NULL,
    [Jeudi] [nvarchar](300) NULL,
    [Vendredi] [nvarchar](300) NULL,
    [Samedi] [nvarchar](300) NULL,
    [Dimanche] [nvarchar](300) NULL,
    [Feriés] [nvarchar](300) NULL,
    [Libellé] [nvarchar](255) NULL,
    [Type] [int] NOT NULL DEFAULT 0,
    [Société] [nvarchar](255) NULL,
    CONSTRAINT [PK_PlageHoraire] PRIMARY KEY ([PlageHoraire])
);
GO

CREATE TABLE [dbo].[Férié] (
    [Date] [datetime] NULL,
    [Renouvelable] [bit] NOT NULL DEFAULT 0,
    [Au] [datetime] NULL
);
GO

CREATE TABLE [dbo].[Paramètre] (
    [Paramètre] [nvarchar](255) NOT NULL,
    [Valeur] [nvarchar](255) NULL,
    [ModeEnrole] [int] NOT NULL DEFAULT 0,
    [ModeLecteur] [int] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_Paramètre] PRIMARY KEY ([Paramètre])
);
GO

CREATE TABLE [dbo].[Evènement] (
    [Compteur] [int] IDENTITY(1,1) NOT NULL,
    [DateEvt] [datetime] NULL,
    [Badge] [int] NOT NULL DEFAULT 0,
    [Centrale] [int] NOT NULL DEFAULT 0,
    [Lecteur] [int] NOT NULL DEFAULT 0,
    [TypeEvènement] [int] NOT NULL DEFAULT 0,
    [Acquitté] [bit] NOT NULL DEFAULT 0,
    [Heure] [datetime] NULL,
    [PorteurNom] [nvarchar](255) NULL,
    [PorteurPrenom] [nvarchar](255) NULL,
    [ProfilBadge] [int] NOT NULL DEFAULT 0,
    [TypeTechnique] [int] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_Evènement] PRIMARY KEY ([Compteur])
);
GO

CREATE TABLE [dbo].[Journal] (
    [Compteur] [int] IDENTITY(1,1) NOT NULL,
    [DateOpé] [datetime] NULL,
    [Utilisateur] [int] NOT NULL DEFAULT 0,
    [Action] [nvarchar](255) NULL,
    CONSTRAINT [PK_Journal] PRIMARY KEY ([Compteur])
);
GO

CREATE TABLE [dbo].[ConversionEvt] (
    [C4Plus] [int] NOT NULL DEFAULT 0,
    [C4PlusEX] [int] NOT NULL DEFAULT 0,
    [C1P2FX] [int] NOT NULL DEFAULT 0
);
GO

CREATE TABLE [dbo].[TypeEvènement] (
    [TypeEvènement] [int] NOT NULL,
    [Libellé] [nvarchar](50) NULL,
    [Listage] [bit] NOT NULL DEFAULT 0,
    [Couleur] [int] NULL DEFAULT 0,
    [Message] [nvarchar](255) NULL,
    [Supervision] [bit] NOT NULL DEFAULT 0,
    [Acquittement] [bit] NOT NULL DEFAULT 0,
    [Conservation] [int] NOT NULL DEFAULT 0,
    [Consigne] [nvarchar](255) NULL,
    [InfoBulle] [bit] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_TypeEvènement] PRIMARY KEY ([TypeEvènement])
);
GO

CREATE TABLE [dbo].[TypeEvènementA0A] (
    [TypeEvènement] [int] NOT NULL,
    [Libellé] [nvarchar](50) NULL,
    [Listage] [bit] NOT NULL DEFAULT 0,
    [Couleur] [int] NULL DEFAULT 0,
    [Message] [nvarchar](255) NULL,
    [Supervision] [bit] NOT NULL DEFAULT 0,
    [Acquittement] [bit] NOT NULL DEFAULT 0,
    [Conservation] [int] NOT NULL DEFAULT 0,
    [Consigne] [nvarchar](255) NULL,
    [InfoBulle] [bit] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_TypeEvènementA0A] PRIMARY KEY ([TypeEvènement])
);
GO

CREATE TABLE [dbo].[TypeEvènementC1P] (
    [TypeEvènement] [int] NOT NULL,
    [Libellé] [nvarchar](50) NULL,
    [Listage] [bit] NOT NULL DEFAULT 0,
    [Couleur] [int] NULL DEFAULT 0,
    [Message] [nvarchar](255) NULL,
    [Supervision] [bit] NOT NULL DEFAULT 0,
    [Acquittement] [bit] NOT NULL DEFAULT 0,
    [Conservation] [int] NOT NULL DEFAULT 0,
    [Consigne] [nvarchar](255) NULL,
    [InfoBulle] [bit] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_TypeEvènementC1P] PRIMARY KEY ([TypeEvènement])
);
GO

CREATE TABLE [dbo].[Export] (
    [Export] [int] NOT NULL,
    [Adresse] [nvarchar](255) NULL,
    [typeFichier] [int] NOT NULL DEFAULT 0,
    [Libellé] [nvarchar](255) NULL,
    [Société] [nvarchar](255) NULL,
    CONSTRAINT [PK_Export] PRIMARY KEY ([Export])
);
GO

CREATE TABLE [dbo].[EltExport] (
    [Export] [int] NOT NULL DEFAULT 0,
    [Type] [int] NOT NULL DEFAULT 0,
    [Ressource] [int] NOT NULL DEFAULT 0,
    [Argument] [ntext] NULL
);
GO

CREATE TABLE [dbo].[ChampRequete] (
    [Requete] [int] NOT NULL DEFAULT 0,
    [Champ] [nvarchar](255) NULL,
    [Affiché] [bit] NOT NULL DEFAULT 0,
    [Filtre] [ntext] NULL
);
GO

CREATE TABLE [dbo].[ConfigurationXML] (
    [ConfigurationXML] [int] NOT NULL,
    [TraiterXML] [bit] NOT NULL DEFAULT 0,
    [fréquence] [int] NOT NULL DEFAULT 0,
    [dossierXML] [nvarchar](255) NULL,
    [controleDate] [bit] NOT NULL DEFAULT 0,
    [controleCRC] [bit] NOT NULL DEFAULT 0,
    [noeudPrincipal] [nvarchar](255) NULL,
    [CodeBadge] [nvarchar](255) NULL,
    [dateDébutValidité] [nvarchar](255) NULL,
    [dateFinValidité] [nvarchar](255) NULL,
    [nom] [nvarchar](255) NULL,
    [Prénom] [nvarchar](255) NULL,
    [groupe] [nvarchar](255) NULL,
    [action] [nvarchar](255) NULL,
    [valeurChampModification] [nvarchar](255) NULL,
    [valeurChampAjout] [nvarchar](255) NULL,
    [valeurChampSuppression] [nvarchar](255) NULL,
    [valeurChampValidation] [bit] NOT NULL DEFAULT 0,
    [écraserBadgesExistants] [bit] NOT NULL DEFAULT 0,
    [insérerChampsInfos] [bit] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_ConfigurationXML] PRIMARY KEY ([ConfigurationXML])
);
GO

CREATE TABLE [dbo].[fichierXML] (
    [dateDernierFichier] [nvarchar](30) NULL
);
GO

CREATE TABLE [dbo].[Activité] (
    [Activité] [int] NOT NULL,
    [ClefObjet] [nvarchar](255) NULL,
    [Libellé] [nvarchar](255) NULL,
    [Plan] [int] NOT NULL DEFAULT 0,
    [X] [int] NOT NULL DEFAULT 0,
    [Y] [int] NOT NULL DEFAULT 0,
    [TypeActivité] [int] NOT NULL DEFAULT 0,
    [Etat] [int] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_Activité] PRIMARY KEY ([Activité])
);
GO

CREATE TABLE [dbo].[BadgeCentrale] (
    [Compteur] [int] NOT NULL,
    [Badge] [int] NOT NULL DEFAULT 0,
    [Centrale] [int] NOT NULL DEFAULT 0,
    [Empreinte] [ntext] NULL,
    [CodeOriginal] [int] NOT NULL DEFAULT 0,
    [NouveauCode] [int] NOT NULL DEFAULT 0,
    [IndexEmpreinte] [int] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_BadgeCentrale] PRIMARY KEY ([Compteur])
);
GO

CREATE TABLE [dbo].[Caméra] (
    [Caméra] [int] NOT NULL,
    [Libellé] [nvarchar](255) NULL,
    [URL] [nvarchar](255) NULL,
    [Société] [nvarchar](255) NULL,
    CONSTRAINT [PK_Caméra] PRIMARY KEY ([Caméra])
);
GO

CREATE TABLE [dbo].[CameraDM] (
    [CameraDM] [int] NOT NULL,
    [Lecteur] [int] NOT NULL DEFAULT 0,
    [Numéro] [int] NOT NULL DEFAULT 0,
    [DVIP] [nvarchar](255) NULL,
    [Libellé] [nvarchar](255) NULL,
    [Société] [nvarchar](255) NULL,
    [TypeMicros] [int] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_CameraDM] PRIMARY KEY ([CameraDM])
);
GO

CREATE TABLE [dbo].[CommandeActivité] (
    [Activité] [int] NOT NULL DEFAULT 0,
    [Commande] [int] NOT NULL DEFAULT 0,
    [Libellé] [nvarchar](255) NULL,
    [Image] [nvarchar](255) NULL,
    [Message] [nvarchar](255) NULL
);
GO

CREATE TABLE [dbo].[Consigne] (
    [Consigne] [int] NOT NULL,
    [Libellé] [nvarchar](255) NULL,
    [Société] [nvarchar](255) NULL,
    [Texte] [ntext] NULL,
    CONSTRAINT [PK_Consigne] PRIMARY KEY ([Consigne])
);
GO

CREATE TABLE [dbo].[Creneau] (
    [Creneau] [int] NOT NULL,
    [Plage] [int] NOT NULL DEFAULT 0,
    [Lecteur] [int] NOT NULL DEFAULT 0,
    [Lundi] [nvarchar](300) NULL,
    [Mardi] [nvarchar](300) NULL,
    [Mercredi] [nvarchar](300) NULL,
    [Jeudi] [nvarchar](300) NULL,
    [Vendredi] [nvarchar](300) NULL,
    [Samedi] [nvarchar](300) NULL,
    [Dimanche] [nvarchar](300) NULL,
    [Feriés] [nvarchar](300) NULL,
    [Libellé] [nvarchar](255) NULL,
    [Type] [int] NOT NULL DEFAULT 0,
    [CreneauPère] [int] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_Creneau] PRIMARY KEY ([Creneau])
);
GO

CREATE TABLE [dbo].[Droit] (
    [Droit] [int] NOT NULL,
    [Libellé] [nvarchar](255) NULL,
    CONSTRAINT [PK_Droit] PRIMARY KEY ([Droit])
);
GO

CREATE TABLE [dbo].[DroitProfil] (
    [Droit] [int] NOT NULL DEFAULT 0,
    [Profil] [int] NOT NULL DEFAULT 0
);
GO

CREATE TABLE [dbo].[Email] (
    [Email] [int] NOT NULL,
    [Adresse] [nvarchar](255) NULL,
    [Objet] [nvarchar](255) NULL,
    [Libellé] [nvarchar](255) NULL,
    [Texte] [ntext] NULL,
    [FichierJoint] [nvarchar](255) NULL,
    [Société] [nvarchar](255) NULL,
    CONSTRAINT [PK_Email] PRIMARY KEY ([Email])
);
GO

CREATE TABLE [dbo].[EltEmail] (
    [Email] [int] NOT NULL DEFAULT 0,
    [Type] [int] NOT NULL DEFAULT 0,
    [Ressource] [int] NOT NULL DEFAULT 0,
    [Argument] [ntext] NULL
);
GO

CREATE TABLE [dbo].[EmpreintesBadges] (
    [Empreintes] [ntext] NULL,
    [IndexEmpriente] [int] NOT NULL DEFAULT 0,
    [Centrale] [int] NOT NULL DEFAULT 0,
    [Badge] [int] NOT NULL DEFAULT 0
);
GO

CREATE TABLE [dbo].[EmpreintesCentrale] (
    [IndexEmpreinte] [int] NOT NULL DEFAULT 0,
    [Centrale] [int] NOT NULL DEFAULT 0,
    [Slot1] [int] NOT NULL DEFAULT 0,
    [Slot2] [int] NOT NULL DEFAULT 0,
    [IndxBadge] [int] NOT NULL DEFAULT 0,
    [EmpreinteC1P2FX] [ntext] NULL,
    [EmpreinteC1P2FX2] [ntext] NULL
);
GO

CREATE TABLE [dbo].[EmpreintesSuppression] (
    [NuméroEmpreinte] [int] NOT NULL DEFAULT 0,
    [Slot] [int] NOT NULL DEFAULT 0,
    [Centrale] [int] NOT NULL DEFAULT 0
);
GO

CREATE TABLE [dbo].[Enregistreur] (
    [Enregistreur] [int] NOT NULL,
    [Libellé] [nvarchar](255) NULL,
    [Adresse] [nvarchar](255) NULL,
    [Utilisateur] [nvarchar](255) NULL,
    [MotPasse] [nvarchar](255) NULL,
    [NombreCamera] [int] NOT NULL DEFAULT 0,
    [DVIP] [nvarchar](255) NULL,
    [TypeMicros] [int] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_Enregistreur] PRIMARY KEY ([Enregistreur])
);
GO

CREATE TABLE [dbo].[EtatActivité] (
    [Activité] [int] NOT NULL DEFAULT 0,
    [Etat] [int] NOT NULL DEFAULT 0,
    [Libellé] [nvarchar](255) NULL,
    [Image] [nvarchar](255) NULL,
    [Message] [nvarchar](255) NULL,
    [Clignotant] [bit] NOT NULL DEFAULT 0,
    [Consigne] [nvarchar](255) NULL,
    [Couleur] [int] NOT NULL DEFAULT 0
);
GO

CREATE TABLE [dbo].[GroupePlage] (
    [Groupe] [int] NOT NULL DEFAULT 0,
    [Creneau] [int] NOT NULL DEFAULT 0,
    [Lecteur] [int] NOT NULL DEFAULT 0
);
GO

CREATE TABLE [dbo].[JournalDBord] (
    [CompteurJB] [int] NOT NULL,
    [DateEvtJB] [datetime] NULL,
    [NuméroEvènement] [int] NOT NULL DEFAULT 0,
    [Centrale] [int] NOT NULL DEFAULT 0,
    [TypeEvènement] [int] NOT NULL DEFAULT 0,
    [Badge] [int] NOT NULL DEFAULT 0,
    [Lecteur] [int] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_JournalDBord] PRIMARY KEY ([CompteurJB])
);
GO

CREATE TABLE [dbo].[JoursSpéciaux] (
    [ListeJoursSpéciaux] [int] NOT NULL DEFAULT 0,
    [Date] [datetime] NULL,
    [Au] [datetime] NULL,
    [Renouvelable] [bit] NOT NULL DEFAULT 0
);
GO

CREATE TABLE [dbo].[LecteurGroupe] (
    [Lecteur] [int] NOT NULL DEFAULT 0,
    [Groupe] [int] NOT NULL DEFAULT 0
);
GO

CREATE TABLE [dbo].[ListeAffichable] (
    [Liste] [int] NOT NULL,
    [Libellé] [nvarchar](255) NULL,
    [Docking] [int] NOT NULL DEFAULT 0,
    [Affiche] [bit] NOT NULL DEFAULT 0,
    [Société] [nvarchar](255) NULL,
    CONSTRAINT [PK_ListeAffichable] PRIMARY KEY ([Liste])
);
GO

CREATE TABLE [dbo].[ListeJoursSpéciaux] (
    [ListeJoursSpéciaux] [int] NOT NULL,
    [Libellé] [nvarchar](255) NULL,
    [Priorité] [int] NOT NULL DEFAULT 0,
    [Société] [nvarchar](255) NULL,
    CONSTRAINT [PK_ListeJoursSpéciaux] PRIMARY KEY ([ListeJoursSpéciaux])
);
GO

CREATE TABLE [dbo].[ListeJoursSpéciauxCreneau] (
    [ListeJoursSpéciaux] [int] NOT NULL DEFAULT 0,
    [Creneau] [int] NOT NULL DEFAULT 0,
    [Jour] [int] NOT NULL DEFAULT 0
);
GO

CREATE TABLE [dbo].[ListeJoursSpéciauxPlageAutom] (
    [ListeJoursSpéciaux] [int] NOT NULL DEFAULT 0,
    [PlageAutom] [int] NOT NULL DEFAULT 0,
    [Jour] [int] NOT NULL DEFAULT 0
);
GO

CREATE TABLE [dbo].[ListeType] (
    [Liste] [int] NOT NULL DEFAULT 0,
    [TypeEvènement] [int] NOT NULL DEFAULT 0,
    [Lecteurs] [ntext] NULL,
    [Centrales] [ntext] NULL,
    [Badges] [ntext] NULL,
    [Groupes] [ntext] NULL,
    [Message] [nvarchar](255) NULL,
    [Couleur] [int] NOT NULL DEFAULT 0,
    [Libellé] [nvarchar](255) NULL,
    [Zones] [ntext] NULL
);
GO

CREATE TABLE [dbo].[Modèle] (
    [Modèle] [int] NOT NULL,
    [Fichier] [nvarchar](255) NULL,
    [Société] [nvarchar](255) NULL,
    [Libellé] [nvarchar](255) NULL,
    [VersionModele] [nvarchar](255) NULL,
    [EtatPaysage] [bit] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_Modèle] PRIMARY KEY ([Modèle])
);
GO

CREATE TABLE [dbo].[Plage] (
    [Plage] [int] NOT NULL,
    [Libellé] [nvarchar](255) NULL,
    [Type] [int] NOT NULL DEFAULT 0,
    [AssociationGroupe] [bit] NOT NULL DEFAULT 0,
    [Société] [nvarchar](255) NULL,
    CONSTRAINT [PK_Plage] PRIMARY KEY ([Plage])
);
GO

CREATE TABLE [dbo].[Plan] (
    [Plan] [int] NOT NULL,
    [Libellé] [nvarchar](255) NULL,
    [Image] [nvarchar](255) NULL,
    CONSTRAINT [PK_Plan] PRIMARY KEY ([Plan])
);
GO

CREATE TABLE [dbo].[Poste] (
    [Poste] [int] NOT NULL,
    [Libellé] [nvarchar](255) NULL,
    [Attribué] [bit] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_Poste] PRIMARY KEY ([Poste])
);
GO

CREATE TABLE [dbo].[Profil] (
    [Profil] [int] NOT NULL,
    [Libellé] [nvarchar](255) NULL,
    [Société] [nvarchar](255) NULL,
    CONSTRAINT [PK_Profil] PRIMARY KEY ([Profil])
);
GO

CREATE TABLE [dbo].[Requete] (
    [Requete] [int] NOT NULL,
    [Libellé] [nvarchar](255) NULL,
    [Société] [nvarchar](255) NULL,
    CONSTRAINT [PK_Requete] PRIMARY KEY ([Requete])
);
GO

CREATE TABLE [dbo].[Société] (
    [NumSociété] [int] NOT NULL,
    [Libellé] [nvarchar](255) NULL,
    [Société] [nvarchar](255) NULL,
    CONSTRAINT [PK_Société] PRIMARY KEY ([NumSociété])
);
GO

CREATE TABLE [dbo].[tabVersion] (
    [tabVersion] [int] NOT NULL,
    [VersionActuel] [nvarchar](255) NULL,
    [Versiontelecharge] [nvarchar](255) NULL,
    CONSTRAINT [PK_tabVersion] PRIMARY KEY ([tabVersion])
);
GO

CREATE TABLE [dbo].[Utilisateur] (
    [Utilisateur] [int] NOT NULL,
    [Nom] [nvarchar](255) NULL,
    [Prénom] [nvarchar](255) NULL,
    [MotPasse] [nvarchar](255) NULL,
    [Profil] [int] NOT NULL DEFAULT 0,
    [Mémo] [ntext] NULL,
    [Défaut] [bit] NOT NULL DEFAULT 0,
    [Bouton1] [nvarchar](255) NULL,
    [Bouton2] [nvarchar](255) NULL,
    [Bouton3] [nvarchar](255) NULL,
    [Fond] [nvarchar](255) NULL,
    [Mode] [int] NOT NULL DEFAULT 0,
    [DoigtEmpreinte] [int] NOT NULL DEFAULT 0,
    [Empreinte] [ntext] NULL,
    [Protection] [bit] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_Utilisateur] PRIMARY KEY ([Utilisateur])
);
GO

CREATE TABLE [dbo].[Version] (
    [Version] [nvarchar](255) NULL
);
GO
