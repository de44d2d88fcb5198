-- Stand-in for the Gestores ERP database schema (the store's PostgreSQL database that the ERP owns).
-- Only the tables the code uses and does not create itself, with only the columns its SQL names,
-- typed as the code reads them. Loaded by up.sh into database gestores after each re-create.
-- Each part appends its own block below, headed by a comment naming the part.

-- == Base: branches, shared catalog, sequences, configuration, products (issue 4) ==

-- GestoresBootstrapService.ReadBranchesAsync (cod_filial read with GetInt32); TorveRa's company read.
create table cad_filiais (
    cod_filial        integer primary key,
    fantasia          varchar(60),
    razao_social      varchar(60),
    cnpj              varchar(18),
    cidade            varchar(60),
    uf                varchar(2),
    cod_municipio     varchar(7),
    regime_tributario varchar(1),
    crt               varchar(1),
    perfil_sped_fiscal varchar(1),
    tipo_atividade    varchar(1),
    insc_estadual     varchar(20),
    logradouro        varchar(60),
    numero            varchar(10),
    bairro            varchar(60),
    sit               varchar(1) default 'A',
    data_ex           timestamp
);

-- GestoresSequenceService (004 and 005), ProductReturnApplicationService.2: operational branch
-- filial_comp registers in the catalog of branch cod_filial.
create table cad_filiais_compartilhar_dados (
    cod_filial  integer not null,
    filial_comp integer not null,
    sit         varchar(1) default 'A',
    primary key (cod_filial, filial_comp)
);

-- FiscalEntryService.Launch ReserveGestoresCodeAsync: last code used per branch and table.
create table seg_tabela (
    cod_filial integer not null,
    tabela     varchar(60) not null,
    seq        integer not null default 0,
    primary key (cod_filial, tabela)
);

-- MixFiscalTokenCaptureService: the branch's MixFiscal integration token.
create table tab_configuracao (
    cod_filial       integer primary key,
    token_mix_fiscal varchar(200)
);

-- Products (ProductReturnApplicationService, ProductTaxDetailsService, FiscalEntryService, FiscalConformanceEvidence):
-- id_produto = cod_filial * 100000 + cod_produto (ProductTaxNormalizationService.5 sequence rule).
create table est_produto (
    id_produto        integer primary key,
    cod_filial        integer not null,
    cod_produto       integer not null,
    desc_produto      varchar(120),
    cod_barra         varchar(20),
    cbarra            varchar(20),
    eantrib           varchar(20),
    ncm               varchar(8),
    cest              varchar(7),
    participa_lei_224_2025 varchar(1),
    id_setor          integer,
    id_unidade        integer,
    id_local          integer,
    id_motivo         integer,
    id_calc_icms      bigint,
    id_figura         bigint,
    id_calc_ibs_cbs   bigint,
    preco_venda       numeric(15,4),
    preco_compra      numeric(15,4),
    preco_custo       numeric(15,4),
    preco_custo_medio numeric(15,4),
    custo_contabil    numeric(15,4),
    usa_rentabilidade varchar(1),
    tipo_rentabilidade varchar(1),
    usa_grade         varchar(1),
    usa_serial        varchar(1),
    controla_lote     varchar(1),
    usa_combustivel   varchar(1),
    possui_quebra_perda varchar(1),
    percentual_perda  numeric(7,4),
    adicionar_perda_estoque varchar(1),
    sit               varchar(1) default 'A',
    inativo           varchar(1) default 'N',
    data_al           date,
    hora_al           time(0),
    use_al            varchar(30),
    data_ex           timestamp,
    unique (cod_filial, cod_produto)
);

-- == end of base block ==
