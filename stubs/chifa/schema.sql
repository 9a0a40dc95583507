-- Stand-in for the pharmacy's CHIFA database (CHIFA_OFFICINE): only the tables and columns that
-- the agent's SQL reads (LecteurChifa*.cs, MiseAJour.cs, EnregistreurDemonstration.cs).
create table parametre (nom_pharmacie varchar(80), code_ps varchar(10), version varchar(20),
    version_db integer, next_num_fact integer, next_num_bord integer,
    date_medicament timestamp, date_tarif timestamp, date_liste_noire timestamp,
    date_liste_mc timestamp, date_mut_radie timestamp, date_specialite timestamp);
create table beneficiaire (num_assure varchar(12), rang_ad varchar(2), nom varchar(40), prenom varchar(40));
create table attestation_mc (num_assure varchar(12), rang_ad varchar(2), date_fin_droit date,
    mc boolean, rejet boolean, sexe varchar(1), date_fin_mut date, code_mut varchar(6),
    taux integer, date_nais varchar(10));
create table mutualiste_radie (num_assure varchar(12));
create table forme (code_forme varchar(6), libelle_court varchar(20));
create table specialite (code_sp varchar(4), libelle varchar(60));
create table medicament (num_enr varchar(20), nom_com varchar(60), dosage varchar(20),
    unite varchar(10), conditionnement varchar(20), code_forme varchar(6), nom_dci varchar(60),
    code_dci varchar(10), tarif_ref numeric(10,2), taux numeric(5,2), remboursable varchar(1),
    tableau varchar(4), generic varchar(1), laboratoire varchar(60), observation varchar(120));
create table medic_demuni (code varchar(20));
create table bordereau (num_bord varchar(10), etat varchar(1), mont_vir numeric(12,2),
    date_cloture timestamp, code_centre varchar(6));
create table facture (num_fact varchar(12), date_fact timestamp, num_assure varchar(12),
    rang_ad varchar(2), num_bord varchar(10), mont_off numeric(12,2), mont_as numeric(12,2),
    mont_maj numeric(12,2), mont_maj_fae numeric(12,2), code_sp varchar(4), etat varchar(1),
    prescripteur varchar(60));
create table detail_fact (num_fact varchar(12), num_enr varchar(20), qte numeric(8,2),
    ppa numeric(10,2), mont numeric(12,2), mont_pharm numeric(12,2), mont_as numeric(12,2),
    remboursable boolean, duree_trait numeric(5,0), posologie varchar(120));
create table facture_cm (num_fact varchar(12), date_fact timestamp, date_cm timestamp,
    ref_cm varchar(20), decision_cm integer, motif_cm varchar(120), num_assure varchar(12),
    rang_ad varchar(2), mont_fact numeric(12,2), mont_off numeric(12,2));
create table detail_fact_cm (num_fact varchar(12), num_enr varchar(20), qte numeric(8,2),
    qte_accord numeric(8,2), qte_rej numeric(8,2), ppa numeric(10,2), mont numeric(12,2),
    decision_cm varchar(20));
create table rupture_stock (code_medic varchar(20), date_signal timestamp,
    signalement_transmis boolean, date_fin timestamp);
create table ln (num_serie varchar(20));
