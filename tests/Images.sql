-- Test site of the configuration images (tests/ImagesTests.cs; also loaded by the SQL stand-in for a
-- service run, README): an IP network on workstation 1 with one panel of each type, numbered and
-- addressed by its type; two readers on each (one on the BioVein 49); badges 1001 and 1002 in groups
-- 1 and 2, which open readers 1 and 2 on time range 1 (08:00-18:00 on weekdays, none on Saturday,
-- 08:00-12:00 on Sunday, none on holidays); automatic range 1 (07:00-09:00), a holiday, an
-- automatism and a counter per panel, a message per C1 panel.
GO
DELETE FROM [Réseau]
GO
DELETE FROM [Centrale]
GO
DELETE FROM [Lecteur]
GO
DELETE FROM [TypeLecteurCentrale]
GO
DELETE FROM [Badge]
GO
DELETE FROM [Groupe]
GO
DELETE FROM [GroupePlageLecteur]
GO
DELETE FROM [PlageHoraire]
GO
DELETE FROM [PlageAutom]
GO
DELETE FROM [Férié]
GO
DELETE FROM [Automatisme]
GO
DELETE FROM [Compteur]
GO
DELETE FROM [MessageC1P2FX]
GO
DELETE FROM [CommandeCom]
GO
DELETE FROM [CommandeCentrale]
GO
DELETE FROM [AutoCommande]
GO
DELETE FROM [ConfigurationXML]
GO
INSERT INTO [Réseau] ([Réseau], [Libellé], [Type], [Argument], [Poste]) VALUES (1, 'Réseau IP', 2, '127.0.0.1-10301', 1)
GO
INSERT INTO [ConfigurationXML] ([ConfigurationXML], [TraiterXML]) VALUES (1, 0)
GO
INSERT INTO [Centrale] ([Centrale], [Libellé], [Réseau], [Adresse], [TypeCentrale], [Version], [MotPasse], [ATB], [DélaiTransit]) VALUES (16, 'Centrale 16', 1, 16, 16, 48, '1234', 5, 2)
GO
INSERT INTO [Lecteur] ([Lecteur], [Centrale], [Position], [Libellé], [RessCG], [TempoCG]) VALUES (161, 16, 1, 'Porte 1', 1, 3)
GO
INSERT INTO [TypeLecteurCentrale] ([TypeLecteurCentrale], [Centrale], [Position], [TypeLecteur], [NombreBit]) VALUES (161, 16, 1, 1, 26)
GO
INSERT INTO [GroupePlageLecteur] ([Lecteur], [Groupe], [PlageHoraire]) VALUES (161, 1, 1)
GO
INSERT INTO [Lecteur] ([Lecteur], [Centrale], [Position], [Libellé], [RessCG], [TempoCG]) VALUES (162, 16, 2, 'Porte 2', 2, 3)
GO
INSERT INTO [TypeLecteurCentrale] ([TypeLecteurCentrale], [Centrale], [Position], [TypeLecteur], [NombreBit]) VALUES (162, 16, 2, 1, 26)
GO
INSERT INTO [GroupePlageLecteur] ([Lecteur], [Groupe], [PlageHoraire]) VALUES (162, 2, 1)
GO
INSERT INTO [Automatisme] ([Automatisme], [Centrale], [Libellé], [Evt1], [Ressource1], [CodeAction], [RessourceAction], [TempoAction], [Chaine]) VALUES (16, 16, 'Gâche', 1, 1, 1, 2, 5, 'E1=1')
GO
INSERT INTO [Compteur] ([Compteur], [Centrale], [Position], [Valeurs], [Libellé]) VALUES (16, 16, 1, 7, 'Parking')
GO
INSERT INTO [Centrale] ([Centrale], [Libellé], [Réseau], [Adresse], [TypeCentrale], [Version], [MotPasse], [ATB], [DélaiTransit]) VALUES (17, 'Centrale 17', 1, 17, 17, 48, '1234', 5, 2)
GO
INSERT INTO [Lecteur] ([Lecteur], [Centrale], [Position], [Libellé], [RessCG], [TempoCG]) VALUES (171, 17, 1, 'Porte 1', 1, 3)
GO
INSERT INTO [TypeLecteurCentrale] ([TypeLecteurCentrale], [Centrale], [Position], [TypeLecteur], [NombreBit]) VALUES (171, 17, 1, 1, 26)
GO
INSERT INTO [GroupePlageLecteur] ([Lecteur], [Groupe], [PlageHoraire]) VALUES (171, 1, 1)
GO
INSERT INTO [Lecteur] ([Lecteur], [Centrale], [Position], [Libellé], [RessCG], [TempoCG]) VALUES (172, 17, 2, 'Porte 2', 2, 3)
GO
INSERT INTO [TypeLecteurCentrale] ([TypeLecteurCentrale], [Centrale], [Position], [TypeLecteur], [NombreBit]) VALUES (172, 17, 2, 1, 26)
GO
INSERT INTO [GroupePlageLecteur] ([Lecteur], [Groupe], [PlageHoraire]) VALUES (172, 2, 1)
GO
INSERT INTO [Automatisme] ([Automatisme], [Centrale], [Libellé], [Evt1], [Ressource1], [CodeAction], [RessourceAction], [TempoAction], [Chaine]) VALUES (17, 17, 'Gâche', 1, 1, 1, 2, 5, 'E1=1')
GO
INSERT INTO [Compteur] ([Compteur], [Centrale], [Position], [Valeurs], [Libellé]) VALUES (17, 17, 1, 7, 'Parking')
GO
INSERT INTO [Centrale] ([Centrale], [Libellé], [Réseau], [Adresse], [TypeCentrale], [Version], [MotPasse], [ATB], [DélaiTransit]) VALUES (18, 'Centrale 18', 1, 18, 18, 64, '1234', 5, 2)
GO
INSERT INTO [Lecteur] ([Lecteur], [Centrale], [Position], [Libellé], [RessCG], [TempoCG]) VALUES (181, 18, 1, 'Porte 1', 1, 3)
GO
INSERT INTO [TypeLecteurCentrale] ([TypeLecteurCentrale], [Centrale], [Position], [TypeLecteur], [NombreBit]) VALUES (181, 18, 1, 1, 26)
GO
INSERT INTO [GroupePlageLecteur] ([Lecteur], [Groupe], [PlageHoraire]) VALUES (181, 1, 1)
GO
INSERT INTO [Lecteur] ([Lecteur], [Centrale], [Position], [Libellé], [RessCG], [TempoCG]) VALUES (182, 18, 2, 'Porte 2', 2, 3)
GO
INSERT INTO [TypeLecteurCentrale] ([TypeLecteurCentrale], [Centrale], [Position], [TypeLecteur], [NombreBit]) VALUES (182, 18, 2, 1, 26)
GO
INSERT INTO [GroupePlageLecteur] ([Lecteur], [Groupe], [PlageHoraire]) VALUES (182, 2, 1)
GO
INSERT INTO [Automatisme] ([Automatisme], [Centrale], [Libellé], [Evt1], [Ressource1], [CodeAction], [RessourceAction], [TempoAction], [Chaine]) VALUES (18, 18, 'Gâche', 1, 1, 1, 2, 5, 'E1=1')
GO
INSERT INTO [Compteur] ([Compteur], [Centrale], [Position], [Valeurs], [Libellé]) VALUES (18, 18, 1, 7, 'Parking')
GO
INSERT INTO [Centrale] ([Centrale], [Libellé], [Réseau], [Adresse], [TypeCentrale], [Version], [MotPasse], [ATB], [DélaiTransit]) VALUES (20, 'Centrale 20', 1, 20, 20, 64, '1234', 5, 2)
GO
INSERT INTO [Lecteur] ([Lecteur], [Centrale], [Position], [Libellé], [RessCG], [TempoCG]) VALUES (201, 20, 1, 'Porte 1', 1, 3)
GO
INSERT INTO [TypeLecteurCentrale] ([TypeLecteurCentrale], [Centrale], [Position], [TypeLecteur], [NombreBit]) VALUES (201, 20, 1, 1, 26)
GO
INSERT INTO [GroupePlageLecteur] ([Lecteur], [Groupe], [PlageHoraire]) VALUES (201, 1, 1)
GO
INSERT INTO [Lecteur] ([Lecteur], [Centrale], [Position], [Libellé], [RessCG], [TempoCG]) VALUES (202, 20, 2, 'Porte 2', 2, 3)
GO
INSERT INTO [TypeLecteurCentrale] ([TypeLecteurCentrale], [Centrale], [Position], [TypeLecteur], [NombreBit]) VALUES (202, 20, 2, 1, 26)
GO
INSERT INTO [GroupePlageLecteur] ([Lecteur], [Groupe], [PlageHoraire]) VALUES (202, 2, 1)
GO
INSERT INTO [Automatisme] ([Automatisme], [Centrale], [Libellé], [Evt1], [Ressource1], [CodeAction], [RessourceAction], [TempoAction], [Chaine]) VALUES (20, 20, 'Gâche', 1, 1, 1, 2, 5, 'E1=1')
GO
INSERT INTO [Compteur] ([Compteur], [Centrale], [Position], [Valeurs], [Libellé]) VALUES (20, 20, 1, 7, 'Parking')
GO
INSERT INTO [MessageC1P2FX] ([Message], [Centrale], [Ligne1], [Ligne2]) VALUES (1, 20, 'Bienvenue', 'Badge refuse')
GO
INSERT INTO [Centrale] ([Centrale], [Libellé], [Réseau], [Adresse], [TypeCentrale], [Version], [MotPasse], [ATB], [DélaiTransit]) VALUES (22, 'Centrale 22', 1, 22, 22, 48, '1234', 5, 2)
GO
INSERT INTO [Lecteur] ([Lecteur], [Centrale], [Position], [Libellé], [RessCG], [TempoCG]) VALUES (221, 22, 1, 'Porte 1', 1, 3)
GO
INSERT INTO [TypeLecteurCentrale] ([TypeLecteurCentrale], [Centrale], [Position], [TypeLecteur], [NombreBit]) VALUES (221, 22, 1, 1, 26)
GO
INSERT INTO [GroupePlageLecteur] ([Lecteur], [Groupe], [PlageHoraire]) VALUES (221, 1, 1)
GO
INSERT INTO [Lecteur] ([Lecteur], [Centrale], [Position], [Libellé], [RessCG], [TempoCG]) VALUES (222, 22, 2, 'Porte 2', 2, 3)
GO
INSERT INTO [TypeLecteurCentrale] ([TypeLecteurCentrale], [Centrale], [Position], [TypeLecteur], [NombreBit]) VALUES (222, 22, 2, 1, 26)
GO
INSERT INTO [GroupePlageLecteur] ([Lecteur], [Groupe], [PlageHoraire]) VALUES (222, 2, 1)
GO
INSERT INTO [Automatisme] ([Automatisme], [Centrale], [Libellé], [Evt1], [Ressource1], [CodeAction], [RessourceAction], [TempoAction], [Chaine]) VALUES (22, 22, 'Gâche', 1, 1, 1, 2, 5, 'E1=1')
GO
INSERT INTO [Compteur] ([Compteur], [Centrale], [Position], [Valeurs], [Libellé]) VALUES (22, 22, 1, 7, 'Parking')
GO
INSERT INTO [MessageC1P2FX] ([Message], [Centrale], [Ligne1], [Ligne2]) VALUES (1, 22, 'Bienvenue', 'Badge refuse')
GO
INSERT INTO [Centrale] ([Centrale], [Libellé], [Réseau], [Adresse], [TypeCentrale], [Version], [MotPasse], [ATB], [DélaiTransit]) VALUES (49, 'Centrale 49', 1, 49, 49, 48, '1234', 5, 2)
GO
INSERT INTO [Lecteur] ([Lecteur], [Centrale], [Position], [Libellé], [RessCG], [TempoCG]) VALUES (491, 49, 1, 'Porte 1', 1, 3)
GO
INSERT INTO [TypeLecteurCentrale] ([TypeLecteurCentrale], [Centrale], [Position], [TypeLecteur], [NombreBit]) VALUES (491, 49, 1, 1, 26)
GO
INSERT INTO [GroupePlageLecteur] ([Lecteur], [Groupe], [PlageHoraire]) VALUES (491, 1, 1)
GO
INSERT INTO [Automatisme] ([Automatisme], [Centrale], [Libellé], [Evt1], [Ressource1], [CodeAction], [RessourceAction], [TempoAction], [Chaine]) VALUES (49, 49, 'Gâche', 1, 1, 1, 2, 5, 'E1=1')
GO
INSERT INTO [Compteur] ([Compteur], [Centrale], [Position], [Valeurs], [Libellé]) VALUES (49, 49, 1, 7, 'Parking')
GO
INSERT INTO [MessageC1P2FX] ([Message], [Centrale], [Ligne1], [Ligne2]) VALUES (1, 49, 'Bienvenue', 'Badge refuse')
GO
INSERT INTO [Centrale] ([Centrale], [Libellé], [Réseau], [Adresse], [TypeCentrale], [Version], [MotPasse], [ATB], [DélaiTransit]) VALUES (58, 'Centrale 58', 1, 58, 58, 48, '1234', 5, 2)
GO
INSERT INTO [Lecteur] ([Lecteur], [Centrale], [Position], [Libellé], [RessCG], [TempoCG]) VALUES (581, 58, 1, 'Porte 1', 1, 3)
GO
INSERT INTO [TypeLecteurCentrale] ([TypeLecteurCentrale], [Centrale], [Position], [TypeLecteur], [NombreBit]) VALUES (581, 58, 1, 1, 26)
GO
INSERT INTO [GroupePlageLecteur] ([Lecteur], [Groupe], [PlageHoraire]) VALUES (581, 1, 1)
GO
INSERT INTO [Lecteur] ([Lecteur], [Centrale], [Position], [Libellé], [RessCG], [TempoCG]) VALUES (582, 58, 2, 'Porte 2', 2, 3)
GO
INSERT INTO [TypeLecteurCentrale] ([TypeLecteurCentrale], [Centrale], [Position], [TypeLecteur], [NombreBit]) VALUES (582, 58, 2, 1, 26)
GO
INSERT INTO [GroupePlageLecteur] ([Lecteur], [Groupe], [PlageHoraire]) VALUES (582, 2, 1)
GO
INSERT INTO [Automatisme] ([Automatisme], [Centrale], [Libellé], [Evt1], [Ressource1], [CodeAction], [RessourceAction], [TempoAction], [Chaine]) VALUES (58, 58, 'Gâche', 1, 1, 1, 2, 5, 'E1=1')
GO
INSERT INTO [Compteur] ([Compteur], [Centrale], [Position], [Valeurs], [Libellé]) VALUES (58, 58, 1, 7, 'Parking')
GO
INSERT INTO [MessageC1P2FX] ([Message], [Centrale], [Ligne1], [Ligne2]) VALUES (1, 58, 'Bienvenue', 'Badge refuse')
GO
INSERT INTO [Groupe] ([Groupe], [Libellé]) VALUES (1, 'Personnel')
GO
INSERT INTO [Groupe] ([Groupe], [Libellé]) VALUES (2, 'Visiteurs')
GO
INSERT INTO [Badge] ([Badge], [Série], [IndexSérie], [TypeSérie], [Groupe], [PlageAccès], [Nom], [Prénom]) VALUES (1001, 1, 0, 0, 1, 1, 'Martin', 'Anne')
GO
INSERT INTO [Badge] ([Badge], [Série], [IndexSérie], [TypeSérie], [Groupe], [PlageAccès], [Nom], [Prénom]) VALUES (1002, 1, 1, 0, 2, 1, 'Durand', 'Paul')
GO
INSERT INTO [PlageHoraire] ([PlageHoraire], [Libellé], [Lundi], [Mardi], [Mercredi], [Jeudi], [Vendredi], [Samedi], [Dimanche], [Feriés]) VALUES (1, 'Heures ouvrées', '000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111000000000000000000000000000000000000000000000000000000000000000000000000', '000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111000000000000000000000000000000000000000000000000000000000000000000000000', '000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111000000000000000000000000000000000000000000000000000000000000000000000000', '000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111000000000000000000000000000000000000000000000000000000000000000000000000', '000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111000000000000000000000000000000000000000000000000000000000000000000000000', '', '000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000111111111111111111111111111111111111111111111111000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000', '')
GO
INSERT INTO [PlageAutom] ([PlageAutom], [Libellé], [Lundi], [Mardi], [Mercredi], [Jeudi], [Vendredi], [Samedi], [Dimanche], [Feriés]) VALUES (1, 'Ouverture', '000000000000000000000000000000000000000000000000000000000000000000000000000000000000111111111111111111111111000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000', '000000000000000000000000000000000000000000000000000000000000000000000000000000000000111111111111111111111111000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000', '000000000000000000000000000000000000000000000000000000000000000000000000000000000000111111111111111111111111000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000', '000000000000000000000000000000000000000000000000000000000000000000000000000000000000111111111111111111111111000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000', '000000000000000000000000000000000000000000000000000000000000000000000000000000000000111111111111111111111111000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000', '000000000000000000000000000000000000000000000000000000000000000000000000000000000000111111111111111111111111000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000', '000000000000000000000000000000000000000000000000000000000000000000000000000000000000111111111111111111111111000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000', '')
GO
INSERT INTO [Férié] ([Date], [Au], [Renouvelable]) VALUES ('2025-12-25 00:00:00', '2025-12-26 00:00:00', 1)
GO
