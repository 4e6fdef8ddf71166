
CREATE UNIQUE INDEX [IX_CentraleCodeSite] ON [CentraleCodeSite] ([Centrale], [CodeSite]);
GO
CREATE UNIQUE INDEX [IX_CentraleBadge] ON [CentraleBadge] ([Centrale], [Badge]);
GO
CREATE UNIQUE INDEX [IX_ZoneLecteur] ON [ZoneLecteur] ([Zone], [Lecteur]);
GO
CREATE UNIQUE INDEX [IX_BadgeLecteur] ON [BadgeLecteur] ([Badge], [Lecteur]);
GO
CREATE UNIQUE INDEX [IX_GroupePlageLecteur] ON [GroupePlageLecteur] ([Groupe], [Lecteur]);
GO
CREATE UNIQUE INDEX [IX_DelaiTransit] ON [DelaiTransit] ([Lecteur1], [Lecteur2]);
GO
CREATE INDEX [IX_Evènement_DateEvt] ON [Evènement] ([DateEvt]);
GO
CREATE INDEX [IX_Badge_Groupe] ON [Badge] ([Groupe]);
GO
CREATE INDEX [IX_Badge_DernierLecteur] ON [Badge] ([DernierLecteur]);
GO
CREATE INDEX [IX_Badge_Série] ON [Badge] ([Série], [IndexSérie]);
GO
